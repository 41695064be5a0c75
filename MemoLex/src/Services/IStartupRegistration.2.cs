/*
 * Interface exposing a readable Enabled flag and a method that sets it.
 */
namespace MemoLex.Services;

internal interface IStartupRegistration
{
    bool Enabled { get; }
    void SetEnabled(bool enabled);
}
