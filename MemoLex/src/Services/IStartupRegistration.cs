/*
 * Reports whether startup registration is on, and turns it on or off through a setter.
 */
namespace MemoLex.Services;

internal interface IStartupRegistration
{
    bool Enabled { get; }
    void SetEnabled(bool enabled);
}
