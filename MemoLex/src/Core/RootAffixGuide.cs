/*
 * Holds a fixed, in-memory guide to English prefixes, suffixes and roots for beginners: ordered
 * lessons, plus entries that carry variants, meanings, tips and example words. When the type
 * initialises, the entries' variants are folded into a case-insensitive lookup. FindByForm uses
 * that lookup to resolve a written form, and it chooses among shared forms by negative or inward
 * hints in the caller's meaning and role. GetSearchKeys builds on FindByForm to widen a form into
 * its family's variant keys, while Search filters entries by text, category and starter flag for
 * BuildGuideItems, which pairs each match with family previews and counts from a MnemonicStore.
 * BuildStarterQuiz draws multiple-choice questions from the same entries with an optionally seeded
 * random source. The lessons, entries and lookup are static and shared by all callers, and nothing
 * in this class changes them after initialisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MemoLex.Core;

/// <summary>内置词根词缀知识库，适合零基础新手建立学习顺序。</summary>
public static class RootAffixGuide
{
    /// <summary>
    /// The titles number the steps 1 to 4, so this list should stay in that order for the steps to
    /// read in sequence.
    /// </summary>
    public static IReadOnlyList<RootAffixLesson> Lessons { get; } = new[]
    {
        new RootAffixLesson(
            "what-is",
            "第 1 步 · 认识概念",
            "词根词缀是什么？就像汉字的「偏旁 + 字干」",
            "汉字看到「氵」知道和水有关、看到「木」知道和树有关；英语长单词也不是死背字母，而是由「前缀 + 词根 + 后缀」三块积木拼出来的。",
            new[]
            {
                "前缀（Prefix）站在单词最前面：主要改变方向、时间或正反意思，通常不改变词性。比如 un-（不）＋ happy（开心的）→ unhappy（不开心的）。",
                "词根（Root）是单词的灵魂：决定最核心的含义。记住一个词根 port（搬运），就能串起 import（进口）、export（出口）、transport（运输）、portable（便携的）。",
                "后缀（Suffix）站在单词最后面：主要决定词性（名词、动词、形容词还是副词）。比如 -tion 多是名词，-able 多是形容词，-ly 多是副词。"
            },
            new[]
            {
                new RootAffixExample("uncomfortable", "un-（不）＋ comfort（舒适）＋ -able（……的）", "不舒服的"),
                new RootAffixExample("export", "ex-（向外）＋ port（搬运）", "出口；输出"),
                new RootAffixExample("review", "re-（再、回头）＋ view（看）", "复习；回顾"),
            }),
        new RootAffixLesson(
            "pos-radar",
            "第 2 步 · 一眼看词性",
            "前缀看方向，后缀定词性：阅读遇生词先扫尾",
            "即使还不认识中间的词根，只要认出常见前缀和后缀，也能在阅读和做题时立刻判断这个词是肯定还是否定、该填名词还是形容词。",
            new[]
            {
                "看到名词后缀 -tion / -sion / -ment / -ness / -ity / -ance / -er / -or / -ist：八成是名词（行为、状态或人）。",
                "看到形容词后缀 -able / -ful / -less / -ous / -ive / -al / -ic：多译为「……的」，用来修饰名词。",
                "看到动词后缀 -ize / -ify / -ate / -en，或动词前缀 en- / em-：多译为「使……、……化」。",
                "看到副词后缀 -ly（接在形容词后）：多译为「……地」，用来修饰动词或形容词（注意 friendly、lovely 接在名词后是形容词）。",
            },
            new[]
            {
                new RootAffixExample("careless", "care（小心）＋ -less（无……的）", "adj. 粗心的"),
                new RootAffixExample("modernize", "modern（现代的）＋ -ize（使……化）", "v. 使现代化"),
                new RootAffixExample("happiness", "happ(y→i)（快乐）＋ -ness（名词后缀）", "n. 幸福；快乐"),
            }),
        new RootAffixLesson(
            "spelling-rules",
            "第 3 步 · 4 条常见变形",
            "为什么前缀和词根偶尔会「变脸」？记住 4 条顺口规律",
            "很多初学者卡在「明明都是表示不，为什么 sometimes 是 in-，sometimes 是 im- / il- / ir-」。其实几乎都是为了读起来顺口。",
            new[]
            {
                "① 前缀同化（为了好读）：in- 在 b/p/m 前变 im-（impossible），在 l 前变 il-（illegal），在 r 前变 ir-（irregular）；ad- 常变成后接字母的双写（accept / attract / arrive）；con- 常变 com- / col- / cor- / co-。",
                "② 词尾去 e / y 变 i：加元音开头的后缀时，词尾不发音的 e 常省略（create → creation，use → usable）；辅音＋y 结尾常把 y 变 i（happy → happiness）。",
                "③ 词根元音微调：同一个词根在不同词里元音可能微变，比如 cap / cept / ceiv 都表示「拿、取」（capture / accept / receive），fac / fect / fic 都表示「做」（factory / affect / efficient）。",
                "④ 避开「假拆词」：不要强行把每个短词都硬拆（如 carpet 不是 car＋pet）。软件里只有真正同源的词根词缀才提供拆解，不适合拆的词会用联想/谐音帮你记。",
            },
            new[]
            {
                new RootAffixExample("impossible", "im-（in- 在 p 前变体：不）＋ possible（可能的）", "不可能的"),
                new RootAffixExample("accept", "ac-（ad- 在 c 前变体：向）＋ cept（拿取）", "接受"),
                new RootAffixExample("creation", "creat(e)（创造，去 e）＋ -ion（名词后缀）", "创造；作品"),
            }),
        new RootAffixLesson(
            "study-path",
            "第 4 步 · 三步上手",
            "零基础怎么用墨墨搜词练词根词缀最省力？",
            "不需要一口气死背几百个生僻词根。按下面三步顺手积累，查 50 个词就能明显感觉「词越背越熟」。",
            new[]
            {
                "第 1 步（先认 30 个入门积木）：切换到上方「入门词缀」筛「零基础必学」，先混个眼熟，再用「入门小测」2 分钟刷一遍。",
                "第 2 步（查词时点积木）：主界面查词看到「词根拆解」彩色积木后，点任意一块可看该词根/词缀的入门提示、常见变体和同根词。",
                "第 3 步（整组串记不混）：点「同根词家族」把同源词放一起看，点「练这组」做 1 分钟同根辨析小测，把 export / import / transport 一次分清。",
            },
            new[]
            {
                new RootAffixExample("transport", "trans-（跨越）＋ port（搬运）", "运输；运送"),
                new RootAffixExample("inspect", "in-（向内）＋ spect（看）", "检查；视察"),
                new RootAffixExample("predict", "pre-（预先）＋ dict（说）", "预测；预言"),
            }),
    };

    /// <summary>
    /// The order of this list is meaningful. FindByForm falls back to the first entry that carries
    /// a shared form, and Search returns results in this order. For example, pre-in-neg sits above
    /// pre-in-dir, so a bare "in-" resolves to the negative prefix. Ids must be unique, because
    /// FindById returns the first match. "pre-multi" and "root-tele" are also matched as string
    /// literals in GetSearchKeys and BuildStarterQuiz. Category must be exactly "prefix", "suffix"
    /// or "root", because the quiz compares it with ==. A bare true or false in an entry fills the
    /// same IsStarter slot that other entries name.
    /// </summary>
    public static IReadOnlyList<RootAffixEntry> Entries { get; } = new[]
    {
        // ==================== 否定与反向 ====================
        new RootAffixEntry("pre-un", "prefix", "否定与反向",
            "un-", "un-",
            new[] { "un-" }, "否定前缀", "不、非；做相反动作",
            "最常用的否定前缀，接在形容词前表「不……」，接在动词前表「解开、取消」（如 unlock 开锁）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("unhappy", "un-（不）＋ happy（开心的）", "不开心的"),
                new RootAffixExample("unable", "un-（不）＋ able（能够的）", "不能的"),
                new RootAffixExample("unlock", "un-（解开）＋ lock（锁）", "开锁；解锁"),
            }),
        new RootAffixEntry("pre-in-neg", "prefix", "否定与反向",
            "in- / im- / il- / ir-", "in-",
            new[] { "in-", "im-", "il-", "ir-" }, "否定前缀", "不、无、非",
            "为了发音顺口会随后面首字母变身：b/p/m 前变 im-，l 前变 il-，r 前变 ir-；其余多用 in-。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("incorrect", "in-（不）＋ correct（正确的）", "不正确的"),
                new RootAffixExample("impossible", "im-（不）＋ possible（可能的）", "不可能的"),
                new RootAffixExample("illegal", "il-（不）＋ legal（合法的）", "非法的"),
                new RootAffixExample("irregular", "ir-（不）＋ regular（规律的）", "不规则的"),
            }),
        new RootAffixEntry("pre-dis", "prefix", "否定与反向",
            "dis-", "dis-",
            new[] { "dis-", "di-", "dif-" }, "否定前缀", "不、相反；分开、去除",
            "既可表示「相反/否定」（agree → disagree），也常表示「分散、拿走」（appear → disappear 消失）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("disagree", "dis-（不）＋ agree（同意）", "不同意"),
                new RootAffixExample("disappear", "dis-（相反）＋ appear（出现）", "消失"),
                new RootAffixExample("discover", "dis-（揭开）＋ cover（盖子）", "发现"),
            }),
        new RootAffixEntry("pre-mis", "prefix", "否定与反向",
            "mis-", "mis-",
            new[] { "mis-" }, "否定前缀", "错、误、坏",
            "一眼就能认出的「搞错了」前缀，直接接在熟悉动词前：理解错、听错、放错地方。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("mistake", "mis-（错）＋ take（拿、理解）", "错误；误解"),
                new RootAffixExample("misunderstand", "mis-（错）＋ understand（理解）", "误解"),
                new RootAffixExample("mislead", "mis-（错）＋ lead（引导）", "误导"),
            }),
        new RootAffixEntry("pre-non", "prefix", "否定与反向",
            "non-", "non-",
            new[] { "non-" }, "否定前缀", "非、无、不",
            "比 un-/in- 更中性客观，只表示「不属于这一类」，不带贬义（如 nonstop 直达的、nonfiction 非虚构）。",
            true, new[]
            {
                new RootAffixExample("nonstop", "non-（无）＋ stop（停顿）", "直达的；不停的"),
                new RootAffixExample("nonsense", "non-（无）＋ sense（意义）", "胡说；废话"),
                new RootAffixExample("nonprofit", "non-（非）＋ profit（盈利）", "非营利的"),
            }),
        new RootAffixEntry("pre-de", "prefix", "否定与反向",
            "de-", "de-",
            new[] { "de-" }, "否定前缀", "向下、减少、去掉、反向",
            "常带「往下降」或「把……去掉」的画面：decrease 下降、decode 解码、deforest 砍伐森林。",
            true, new[]
            {
                new RootAffixExample("decrease", "de-（向下）＋ crease（增长）", "减少；降低"),
                new RootAffixExample("decode", "de-（去掉/解开）＋ code（密码）", "解码"),
                new RootAffixExample("defrost", "de-（去除）＋ frost（霜）", "除霜；解冻"),
            }),
        new RootAffixEntry("pre-anti", "prefix", "否定与反向",
            "anti-", "anti-",
            new[] { "anti-", "ant-" }, "否定前缀", "反对、对抗、防……",
            "像中文里的「抗/反/防」：antivirus 杀毒（抗病毒）、antiwar 反战。",
            false, new[]
            {
                new RootAffixExample("antivirus", "anti-（对抗）＋ virus（病毒）", "防病毒的"),
                new RootAffixExample("antibiotic", "anti-（抗）＋ bio（生命/细菌）＋ -tic", "抗生素"),
                new RootAffixExample("antisocial", "anti-（反）＋ social（社交的）", "反社会的"),
            }),

        // ==================== 方向与时间 ====================
        new RootAffixEntry("pre-re", "prefix", "方向与时间",
            "re-", "re-",
            new[] { "re-" }, "前缀", "再一次、重新；向回、返回",
            "英语最高频前缀之一，牢记两个核心方向：①「再一次」（rebuild 重建）②「向回」（return 返回）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("review", "re-（再、回头）＋ view（看）", "复习；回顾"),
                new RootAffixExample("rebuild", "re-（重新）＋ build（建造）", "重建"),
                new RootAffixExample("return", "re-（向回）＋ turn（转）", "返回；归还"),
            }),
        new RootAffixEntry("pre-pre", "prefix", "方向与时间",
            "pre-", "pre-",
            new[] { "pre-" }, "前缀", "在……之前、预先",
            "时间或位置都在「前面」：preview 预习（提前看）、predict 预言（提前说）、prepare 准备。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("preview", "pre-（预先）＋ view（看）", "预习；预告"),
                new RootAffixExample("predict", "pre-（预先）＋ dict（说）", "预测；预言"),
                new RootAffixExample("prepare", "pre-（预先）＋ pare（安排）", "准备"),
            }),
        new RootAffixEntry("pre-post", "prefix", "方向与时间",
            "post-", "post-",
            new[] { "post-" }, "前缀", "在……之后",
            "和 pre- 是一对反义前缀：prewar 战前 ↔ postwar 战后，postgraduate 研究生（毕业后继续深造）。",
            false, new[]
            {
                new RootAffixExample("postwar", "post-（在……后）＋ war（战争）", "战后的"),
                new RootAffixExample("postpone", "post-（向后）＋ pone（放）", "推迟；延期"),
                new RootAffixExample("postgraduate", "post-（在……后）＋ graduate（本科毕业）", "研究生"),
            }),
        new RootAffixEntry("pre-ex", "prefix", "方向与时间",
            "ex- / e- / ef-", "ex-",
            new[] { "ex-", "e-", "ef-" }, "前缀", "向外、出；前任的",
            "核心画面是「向外走」：exit 出口、export 出口、express 表达（把心里话压出来）。加连字符还表「前任」（ex-president）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("export", "ex-（向外）＋ port（搬运）", "出口；输出"),
                new RootAffixExample("express", "ex-（向外）＋ press（压）", "表达；快车"),
                new RootAffixExample("emerge", "e-（向外）＋ merge（沉没）", "浮现；出现"),
            }),
        new RootAffixEntry("pre-in-dir", "prefix", "方向与时间",
            "in- / im-（向内）", "in-",
            new[] { "in-", "im-", "il-", "ir-" }, "前缀", "向内、进入、在……里面",
            "和表示「不」的 in- 长得一样，但接在动作词根前常表「往里」：import 进口（往里运）、inspect 检查（往里细看）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("import", "im-（向内）＋ port（搬运）", "进口；导入"),
                new RootAffixExample("include", "in-（在内部）＋ clude（关闭）", "包含；包括"),
                new RootAffixExample("inspect", "in-（向内）＋ spect（看）", "检查；视察"),
            }),
        new RootAffixEntry("pre-pro", "prefix", "方向与时间",
            "pro-", "pro-",
            new[] { "pro-" }, "前缀", "向前、在前；赞成",
            "核心画面是「往前推进」：progress 进步（往前走）、promote 促进/晋升（往前推）、project 投射/项目。",
            true, new[]
            {
                new RootAffixExample("progress", "pro-（向前）＋ gress（走）", "进步；进展"),
                new RootAffixExample("promote", "pro-（向前）＋ mot（移动）＋ -e", "促进；晋升"),
                new RootAffixExample("protect", "pro-（在前）＋ tect（遮盖）", "保护"),
            }),
        new RootAffixEntry("pre-sub", "prefix", "方向与时间",
            "sub- / sup- / suc-", "sub-",
            new[] { "sub-", "sup-", "suc-", "suf-", "sus-" }, "前缀", "在……下面、次级的、暗中",
            "核心画面是「在下方托住或次一级」：subway 地铁（地下通道）、subtitle 副标题/字幕、support 支持（从下面托住）。",
            true, new[]
            {
                new RootAffixExample("subway", "sub-（在下方）＋ way（路）", "地铁；地下通道"),
                new RootAffixExample("subtitle", "sub-（次级/下方）＋ title（标题）", "副标题；字幕"),
                new RootAffixExample("support", "sup-（在下方）＋ port（承载）", "支持；支撑"),
            }),
        new RootAffixEntry("pre-super", "prefix", "方向与时间",
            "super- / sur-", "super-",
            new[] { "super-", "sur-" }, "前缀", "在……之上、超级、超过",
            "和 sub- 相对，表示「高于普通」：supermarket 超市、supervise 监督（从上面看）、survive 幸存（活得超过灾难）。",
            false, new[]
            {
                new RootAffixExample("supermarket", "super-（超级）＋ market（市场）", "超市"),
                new RootAffixExample("supervise", "super-（从上面）＋ vis（看）＋ -e", "监督；管理"),
                new RootAffixExample("survive", "sur-（超过）＋ viv（活）＋ -e", "幸存；存活"),
            }),
        new RootAffixEntry("pre-inter", "prefix", "方向与时间",
            "inter-", "inter-",
            new[] { "inter-" }, "前缀", "在……之间、相互",
            "记住 Internet（互联网络）和 international（国际的＝国与国之间），就能秒记 inter-！",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("international", "inter-（之间）＋ nation（国家）＋ -al", "国际的"),
                new RootAffixExample("interact", "inter-（相互）＋ act（行动）", "互动；相互作用"),
                new RootAffixExample("interview", "inter-（互相）＋ view（看）", "面试；采访"),
            }),
        new RootAffixEntry("pre-trans", "prefix", "方向与时间",
            "trans-", "trans-",
            new[] { "trans-" }, "前缀", "跨越、转移、改变",
            "画面是从 A 岸跨到 B 岸：transport 运输、translate 翻译（跨语言转换）、transform 改造变形。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("transport", "trans-（跨越）＋ port（搬运）", "运输；交通"),
                new RootAffixExample("translate", "trans-（转换）＋ late（带来）", "翻译"),
                new RootAffixExample("transform", "trans-（转变）＋ form（形状）", "改变形态；改造"),
            }),
        new RootAffixEntry("pre-over", "prefix", "方向与时间",
            "over-", "over-",
            new[] { "over-" }, "前缀", "过度、超过；在上方、翻转",
            "常表示「过头了」或「跨过去」：overwork 过度劳累、overcome 克服（跨过困难）、oversleep 睡过头。",
            false, new[]
            {
                new RootAffixExample("overcome", "over-（越过）＋ come（来）", "克服；战胜"),
                new RootAffixExample("overwork", "over-（过度）＋ work（工作）", "过度劳累"),
                new RootAffixExample("overlook", "over-（从上方越过）＋ look（看）", "忽视；俯瞰"),
            }),
        new RootAffixEntry("pre-under", "prefix", "方向与时间",
            "under-", "under-",
            new[] { "under-" }, "前缀", "在……下方；不足、低估",
            "和 over- 相反：underground 地下、underestimate 低估、underline 画下划线。",
            false, new[]
            {
                new RootAffixExample("underground", "under-（在下面）＋ ground（地面）", "地下的；地铁"),
                new RootAffixExample("underestimate", "under-（不足）＋ estimate（估计）", "低估"),
                new RootAffixExample("underline", "under-（在下方）＋ line（线）", "画下划线；强调"),
            }),
        new RootAffixEntry("pre-ad", "prefix", "方向与时间",
            "ad- / ac- / ap- / at- / as-", "ad-",
            new[] { "ad-", "ac-", "af-", "ag-", "al-", "ap-", "ar-", "as-", "at-" }, "前缀", "朝向、接近、加强",
            "遇到 a＋双写辅音（ac-/af-/ap-/at-/as-）十有八九是 ad- 变身！表示「朝某个方向去」或「加强动作」。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("adapt", "ad-（向）＋ apt（适合）", "适应；改编"),
                new RootAffixExample("accept", "ac-（朝向）＋ cept（拿取）", "接受"),
                new RootAffixExample("attract", "at-（向）＋ tract（拉）", "吸引"),
            }),
        new RootAffixEntry("pre-ab", "prefix", "方向与时间",
            "ab- / abs-", "ab-",
            new[] { "ab-", "abs-" }, "前缀", "离开、偏离、脱离",
            "画面是「从正常轨道偏离出去」：abnormal 反常的（偏离标准）、absent 缺席的（人不在这里）。",
            false, new[]
            {
                new RootAffixExample("abnormal", "ab-（偏离）＋ normal（正常的）", "异常的；反常的"),
                new RootAffixExample("absent", "abs-（离开）＋ ent（存在）", "缺席的；心不在焉的"),
                new RootAffixExample("absorb", "ab-（吸走）＋ sorb（吸收）", "吸收；吸引注意"),
            }),
        new RootAffixEntry("pre-per", "prefix", "方向与时间",
            "per-", "per-",
            new[] { "per-" }, "前缀", "贯穿、彻底、始终",
            "画面是「从头到尾穿透过去」：perfect 完美的（彻底做好）、persist 坚持（始终站住）、permanent 永久的。",
            false, new[]
            {
                new RootAffixExample("perfect", "per-（彻底）＋ fect（做）", "完美的"),
                new RootAffixExample("persist", "per-（始终）＋ sist（站立）", "坚持；持续"),
                new RootAffixExample("permit", "per-（通过）＋ mit（送、放行）", "允许；许可证"),
            }),

        // ==================== 共同与数量 ====================
        new RootAffixEntry("pre-con", "prefix", "共同与数量",
            "con- / com- / col- / cor- / co-", "con-",
            new[] { "con-", "com-", "col-", "cor-", "co-" }, "前缀", "共同、一起；加强",
            "和 in- 一样会顺口变身：b/p/m 前变 com-（combine），l 前变 col-（collect），r 前变 cor-（correct），元音前常变 co-（cooperate）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("connect", "con-（一起）＋ nect（系、连）", "连接；联系"),
                new RootAffixExample("combine", "com-（共同）＋ bi（二）＋ -ne", "结合；联合"),
                new RootAffixExample("cooperate", "co-（共同）＋ operate（操作）", "合作"),
            }),
        new RootAffixEntry("pre-en", "prefix", "共同与数量",
            "en- / em-", "en-",
            new[] { "en-", "em-" }, "动词前缀", "使成为、使具有、置于……之中",
            "少数会改变词性的前缀！把名词或形容词变成动词（在 b/p 前变 em-）：rich → enrich 使丰富，power → empower 赋能。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("encourage", "en-（给予、使有）＋ courage（勇气）", "鼓励"),
                new RootAffixExample("enable", "en-（使）＋ able（能够）", "使能够"),
                new RootAffixExample("employ", "em-（引入）＋ ploy（使用）", "雇佣；使用"),
            }),
        new RootAffixEntry("pre-auto", "prefix", "共同与数量",
            "auto-", "auto-",
            new[] { "auto-" }, "前缀", "自己、自动",
            "生活中天天见到：automatic 自动的、autobiography 自传（自己写自己的生命故事）。",
            false, new[]
            {
                new RootAffixExample("automatic", "auto-（自动）＋ mat（动）＋ -ic", "自动的"),
                new RootAffixExample("automobile", "auto-（自己）＋ mobile（移动）", "汽车"),
                new RootAffixExample("autograph", "auto-（自己）＋ graph（写）", "亲笔签名"),
            }),
        new RootAffixEntry("pre-multi", "prefix", "共同与数量",
            "uni- / bi- / tri- / multi- / semi-", "multi-",
            new[] { "multi-", "uni-", "bi-", "tri-", "semi-" }, "前缀", "数量：一 / 二 / 三 / 多 / 半",
            "一组超实用的数量前缀：uni- 一（uniform 统一服装）、bi- 二（bicycle 两轮车）、tri- 三（triangle 三角形）、multi- 多（multimedia 多媒体）、semi- 半（semifinal 半决赛）。",
            false, new[]
            {
                new RootAffixExample("uniform", "uni-（一）＋ form（形状）", "制服；统一的"),
                new RootAffixExample("bicycle", "bi-（二）＋ cycle（轮、圆）", "自行车"),
                new RootAffixExample("multimedia", "multi-（多）＋ media（媒体）", "多媒体"),
            }),

        // ==================== 高频后缀·名词 ====================
        new RootAffixEntry("suf-tion", "suffix", "名词后缀",
            "-ion / -tion / -sion / -ation", "-ion",
            new[] { "-ion", "-tion", "-sion", "-ation", "-ition" }, "名词后缀", "行为、过程或结果",
            "英语出镜率最高的名词后缀，常把动词变成对应抽象名词：act → action，create → creation，decide → decision。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("action", "act（行动）＋ -ion（名词后缀）", "n. 行动；动作"),
                new RootAffixExample("education", "educat(e)（教育）＋ -ion", "n. 教育"),
                new RootAffixExample("information", "inform（通知）＋ -ation", "n. 信息"),
            }),
        new RootAffixEntry("suf-ment", "suffix", "名词后缀",
            "-ment", "-ment",
            new[] { "-ment" }, "名词后缀", "行为、结果或机构",
            "直接接在动词后面构成名词，非常好认：develop → development，move → movement，agree → agreement。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("development", "develop（发展）＋ -ment", "n. 发展；开发"),
                new RootAffixExample("agreement", "agree（同意）＋ -ment", "n. 协议；同意"),
                new RootAffixExample("achievement", "achieve（实现）＋ -ment", "n. 成就"),
            }),
        new RootAffixEntry("suf-ness", "suffix", "名词后缀",
            "-ness", "-ness",
            new[] { "-ness" }, "名词后缀", "性质、状态",
            "最规矩的名词后缀，几乎都是「形容词 ＋ -ness」：kind → kindness（善良），dark → darkness（黑暗）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("kindness", "kind（善良的）＋ -ness", "n. 善良；好意"),
                new RootAffixExample("happiness", "happ(y→i)（快乐的）＋ -ness", "n. 幸福"),
                new RootAffixExample("awareness", "aware（意识到的）＋ -ness", "n. 意识"),
            }),
        new RootAffixEntry("suf-ity", "suffix", "名词后缀",
            "-ity / -ty", "-ity",
            new[] { "-ity", "-ty", "-ety" }, "名词后缀", "性质、程度、状态",
            "和 -ness 功能相近，常接在偏书面形容词后：able → ability，active → activity，possible → possibility。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("ability", "abil(able 变体) ＋ -ity", "n. 能力"),
                new RootAffixExample("activity", "activ(e)（活跃的）＋ -ity", "n. 活动"),
                new RootAffixExample("reality", "real（真实的）＋ -ity", "n. 现实"),
            }),
        new RootAffixEntry("suf-er", "suffix", "名词后缀",
            "-er / -or", "-er",
            new[] { "-er", "-or" }, "名词后缀", "做某事的人或机器",
            "动词后加 -er / -or 变成「执行者或工具」：teach → teacher 老师，act → actor 演员，print → printer 打印机。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("teacher", "teach（教）＋ -er（人）", "n. 老师"),
                new RootAffixExample("actor", "act（表演）＋ -or（人）", "n. 演员"),
                new RootAffixExample("computer", "comput(e)（计算）＋ -er（设备）", "n. 计算机"),
            }),
        new RootAffixEntry("suf-ist", "suffix", "名词后缀",
            "-ist", "-ist",
            new[] { "-ist" }, "名词后缀", "专家、从业者、某主张者",
            "常表示「某个领域的专业人士或主义者」，常与 -ism 成对出现：art → artist 艺术家，science → scientist 科学家。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("artist", "art（艺术）＋ -ist（人）", "n. 艺术家"),
                new RootAffixExample("scientist", "scient（科学）＋ -ist", "n. 科学家"),
                new RootAffixExample("tourist", "tour（旅行）＋ -ist", "n. 游客"),
            }),
        new RootAffixEntry("suf-ism", "suffix", "名词后缀",
            "-ism", "-ism",
            new[] { "-ism" }, "名词后缀", "主义、学说、现象",
            "常译为「……主义 / ……现象」：realism 现实主义，tourism 旅游业，criticism 批评。",
            false, new[]
            {
                new RootAffixExample("tourism", "tour（旅行）＋ -ism（行业/现象）", "n. 旅游业"),
                new RootAffixExample("realism", "real（现实）＋ -ism（主义）", "n. 现实主义"),
                new RootAffixExample("optimism", "optim（最佳）＋ -ism", "n. 乐观主义"),
            }),
        new RootAffixEntry("suf-ance", "suffix", "名词后缀",
            "-ance / -ence", "-ance",
            new[] { "-ance", "-ence", "-ancy", "-ency" }, "名词后缀", "行为、状态、性质",
            "常与形容词后缀 -ant / -ent 一一对应：important → importance，different → difference，confident → confidence。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("importance", "import（重要）＋ -ance", "n. 重要性"),
                new RootAffixExample("difference", "differ（不同）＋ -ence", "n. 差异"),
                new RootAffixExample("acceptance", "accept（接受）＋ -ance", "n. 接受；认可"),
            }),
        new RootAffixEntry("suf-ship", "suffix", "名词后缀",
            "-ship / -hood", "-ship",
            new[] { "-ship", "-hood" }, "名词后缀", "关系、身份、时期",
            "-ship 表关系/身份（friendship 友谊、leadership 领导力）；-hood 表人生阶段或群体（childhood 童年、neighborhood 街区）。",
            false, new[]
            {
                new RootAffixExample("friendship", "friend（朋友）＋ -ship（关系）", "n. 友谊"),
                new RootAffixExample("leadership", "leader（领导）＋ -ship（身份/能力）", "n. 领导力"),
                new RootAffixExample("childhood", "child（儿童）＋ -hood（时期）", "n. 童年"),
            }),
        new RootAffixEntry("suf-age", "suffix", "名词后缀",
            "-age", "-age",
            new[] { "-age" }, "名词后缀", "集合、状态、费用或过程",
            "不是「年龄」哦！作后缀常表集合或过程：package 包裹、shortage 短缺、marriage 婚姻、postage 邮费。",
            false, new[]
            {
                new RootAffixExample("shortage", "short（短缺）＋ -age", "n. 不足；短缺"),
                new RootAffixExample("package", "pack（打包）＋ -age", "n. 包裹；套餐"),
                new RootAffixExample("marriage", "marr(y→i)（结婚）＋ -age", "n. 婚姻"),
            }),
        new RootAffixEntry("suf-logy", "suffix", "名词后缀",
            "-logy / -ology", "-logy",
            new[] { "-logy", "-ology" }, "名词后缀", "……学、研究",
            "看到 -logy 几乎都是「一门学科」：biology 生物学、psychology 心理学、technology 技术学。",
            false, new[]
            {
                new RootAffixExample("biology", "bio（生命）＋ -logy（学科）", "n. 生物学"),
                new RootAffixExample("technology", "techno（技艺）＋ -logy", "n. 科技；技术"),
                new RootAffixExample("ecology", "eco（生态）＋ -logy", "n. 生态学"),
            }),

        // ==================== 高频后缀·形容词 ====================
        new RootAffixEntry("suf-able", "suffix", "形容词后缀",
            "-able / -ible", "-able",
            new[] { "-able", "-ible" }, "形容词后缀", "能……的、值得……的",
            "记作「能够 able」就绝对不会忘！readable 可读的，comfortable 舒适的，visible 看得见的。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("comfortable", "comfort（舒适）＋ -able", "adj. 舒适的"),
                new RootAffixExample("acceptable", "accept（接受）＋ -able", "adj. 可接受的"),
                new RootAffixExample("visible", "vis（看）＋ -ible（能……的）", "adj. 可见的"),
            }),
        new RootAffixEntry("suf-ful", "suffix", "形容词后缀",
            "-ful", "-ful",
            new[] { "-ful" }, "形容词后缀", "充满……的、有……的",
            "就是 full 去掉一个 l，表「满满都是」：helpful 有帮助的，useful 有用的，careful 仔细的。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("helpful", "help（帮助）＋ -ful（充满）", "adj. 有帮助的"),
                new RootAffixExample("careful", "care（小心）＋ -ful", "adj. 仔细的"),
                new RootAffixExample("powerful", "power（力量）＋ -ful", "adj. 强大的"),
            }),
        new RootAffixEntry("suf-less", "suffix", "形容词后缀",
            "-less", "-less",
            new[] { "-less" }, "形容词后缀", "无……的、没有……的",
            "和 -ful 是天生反义搭档：useful 有用的 ↔ useless 无用的，careful 仔细的 ↔ careless 粗心的。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("useless", "use（用处）＋ -less（无）", "adj. 无用的"),
                new RootAffixExample("careless", "care（小心）＋ -less（无）", "adj. 粗心的"),
                new RootAffixExample("homeless", "home（家）＋ -less（无）", "adj. 无家可归的"),
            }),
        new RootAffixEntry("suf-ous", "suffix", "形容词后缀",
            "-ous / -ious / -eous", "-ous",
            new[] { "-ous", "-ious", "-eous", "-uous" }, "形容词后缀", "具有……性质的、多……的",
            "非常典型的形容词尾：danger → dangerous 危险的，fame → famous 著名的，curious 好奇的。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("dangerous", "danger（危险）＋ -ous", "adj. 危险的"),
                new RootAffixExample("famous", "fam(e)（名声）＋ -ous", "adj. 著名的"),
                new RootAffixExample("various", "var(y→i)（变化）＋ -ous", "adj. 各种各样的"),
            }),
        new RootAffixEntry("suf-ive", "suffix", "形容词后缀",
            "-ive / -ative", "-ive",
            new[] { "-ive", "-ative", "-itive" }, "形容词后缀", "有……作用的、有……倾向的",
            "动词变形容词的高频后缀：act → active 活跃的，create → creative 有创造力的，attract → attractive 迷人的。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("active", "act（行动）＋ -ive", "adj. 活跃的；积极的"),
                new RootAffixExample("creative", "creat(e)（创造）＋ -ive", "adj. 有创造力的"),
                new RootAffixExample("effective", "effect（效果）＋ -ive", "adj. 有效的"),
            }),
        new RootAffixEntry("suf-al", "suffix", "形容词后缀",
            "-al / -ial / -ual", "-al",
            new[] { "-al", "-ial", "-ual" }, "形容词后缀", "与……有关的（偶尔构成名词）",
            "主要把名词变成「……的」：nation → national 国家的，nature → natural 自然的（少数动词＋-al 是名词，如 arrive → arrival 到达）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("national", "nation（国家）＋ -al", "adj. 国家的"),
                new RootAffixExample("natural", "natur(e)（自然）＋ -al", "adj. 自然的"),
                new RootAffixExample("personal", "person（个人）＋ -al", "adj. 个人的"),
            }),
        new RootAffixEntry("suf-ic", "suffix", "形容词后缀",
            "-ic / -ical", "-ic",
            new[] { "-ic", "-ical" }, "形容词后缀", "……的、与……相关的",
            "常见于学科与特征形容词：basic 基础的，scientific 科学的，economic 经济的，practical 实用的。",
            false, new[]
            {
                new RootAffixExample("basic", "bas(e)（基础）＋ -ic", "adj. 基础的"),
                new RootAffixExample("historic", "histor(y)（历史）＋ -ic", "adj. 历史性的"),
                new RootAffixExample("practical", "practic(e)（实践）＋ -al", "adj. 实用的"),
            }),
        new RootAffixEntry("suf-ant", "suffix", "形容词后缀",
            "-ant / -ent", "-ent",
            new[] { "-ant", "-ent" }, "形/名后缀", "……的；也可表示做某事的人",
            "大多是形容词（important 重要的、different 不同的），少数指人或物（student 学生、assistant 助手）。",
            false, new[]
            {
                new RootAffixExample("different", "differ（不同）＋ -ent", "adj. 不同的"),
                new RootAffixExample("confident", "con-＋fid（信任）＋ -ent", "adj. 自信的"),
                new RootAffixExample("assistant", "assist（协助）＋ -ant（人）", "n. 助手"),
            }),
        new RootAffixEntry("suf-y", "suffix", "形容词后缀",
            "-y", "-y",
            new[] { "-y" }, "形容词后缀", "多……的、有……特征的",
            "接在常见名词后面变「……的」：sun → sunny 晴朗的，rain → rainy 多雨的，health → healthy 健康的。",
            false, new[]
            {
                new RootAffixExample("healthy", "health（健康）＋ -y", "adj. 健康的"),
                new RootAffixExample("lucky", "luck（运气）＋ -y", "adj. 幸运的"),
                new RootAffixExample("noisy", "nois(e)（噪音）＋ -y", "adj. 吵闹的"),
            }),

        // ==================== 高频后缀·动词 ====================
        new RootAffixEntry("suf-ize", "suffix", "动词后缀",
            "-ize / -ise", "-ize",
            new[] { "-ize", "-ise" }, "动词后缀", "使成为、……化",
            "美式常写 -ize，英式常写 -ise，译成中文几乎都是「使……化」：modernize 现代化，realize 实现/意识到。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("modernize", "modern（现代）＋ -ize（使……化）", "v. 使现代化"),
                new RootAffixExample("realize", "real（真实）＋ -ize", "v. 实现；意识到"),
                new RootAffixExample("organize", "organ（组织）＋ -ize", "v. 组织；整理"),
            }),
        new RootAffixEntry("suf-ify", "suffix", "动词后缀",
            "-ify / -fy", "-ify",
            new[] { "-ify", "-fy" }, "动词后缀", "使变成、……化",
            "把形容词或名词变成动词「使变得……」：simple → simplify 简化，pure → purify 净化，beauty → beautify 美化。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("simplify", "simpl(e)（简单）＋ -ify（使）", "v. 简化"),
                new RootAffixExample("identify", "ident（相同）＋ -ify", "v. 识别；确认"),
                new RootAffixExample("clarify", "clar（清楚）＋ -ify", "v. 澄清；阐明"),
            }),
        new RootAffixEntry("suf-ate", "suffix", "动词后缀",
            "-ate", "-ate",
            new[] { "-ate" }, "动/形后缀", "使……、进行……（也作形容词尾）",
            "考试高频动词尾：create 创造、educate 教育、accelerate 加速（少数也作形容词，如 accurate 准确的）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("educate", "e-（引出）＋ duc（引导）＋ -ate", "v. 教育"),
                new RootAffixExample("activate", "activ(e)（活跃）＋ -ate", "v. 激活"),
                new RootAffixExample("create", "cre（生长）＋ -ate", "v. 创造"),
            }),
        new RootAffixEntry("suf-en", "suffix", "动词后缀",
            "-en", "-en",
            new[] { "-en" }, "动词后缀", "使变得……",
            "接在常见形容词后面变成「使更……」：wide → widen 加宽，short → shorten 缩短，strength → strengthen 加强。",
            false, new[]
            {
                new RootAffixExample("widen", "wid(e)（宽）＋ -en（使）", "v. 加宽"),
                new RootAffixExample("shorten", "short（短）＋ -en（使）", "v. 缩短"),
                new RootAffixExample("strengthen", "strength（力量）＋ -en", "v. 加强"),
            }),

        // ==================== 高频后缀·副词 ====================
        new RootAffixEntry("suf-ly", "suffix", "副词后缀",
            "-ly", "-ly",
            new[] { "-ly" }, "副词后缀", "……地（接在名词后则成形容词）",
            "最常见的副词标志：quick → quickly 快速地，easy → easily 容易地；但接在名词后是形容词（friendly 友好的、daily 每日的）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("quickly", "quick（快的）＋ -ly（……地）", "adv. 快速地"),
                new RootAffixExample("actually", "actual（实际的）＋ -ly", "adv. 实际上"),
                new RootAffixExample("friendly", "friend（名词：朋友）＋ -ly", "adj. 友好的"),
            }),
        new RootAffixEntry("suf-ward", "suffix", "副词后缀",
            "-ward / -wards", "-ward",
            new[] { "-ward", "-wards" }, "副词后缀", "朝……方向",
            "一眼认出方向感：forward 向前，backward 向后，upward 向上，homeward 朝家的方向。",
            false, new[]
            {
                new RootAffixExample("forward", "for-（前）＋ -ward（方向）", "adv. 向前"),
                new RootAffixExample("backward", "back（后）＋ -ward", "adv. 向后"),
                new RootAffixExample("upward", "up（上）＋ -ward", "adv./adj. 向上（的）"),
            }),

        // ==================== 高频词根 ====================
        new RootAffixEntry("root-port", "root", "高频核心词根",
            "port", "port",
            new[] { "port" }, "词根", "搬运、携带、港口",
            "最经典的入门词根！想象码头（port）里来回搬运货物：往里运 import、往外运 export、跨地运 transport、能拎走 portable。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("import", "im-（向内）＋ port（搬运）", "进口；导入"),
                new RootAffixExample("export", "ex-（向外）＋ port（搬运）", "出口"),
                new RootAffixExample("transport", "trans-（跨越）＋ port（搬运）", "运输"),
                new RootAffixExample("portable", "port（携带）＋ -able（能……的）", "便携的"),
            }),
        new RootAffixEntry("root-vis", "root", "高频核心词根",
            "vis / vid", "vis",
            new[] { "vis", "vid" }, "词根", "看、看见",
            "从熟悉的 video（视频）和 visit（拜访＝去看）记住 vis / vid＝看！",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("visible", "vis（看）＋ -ible（能……的）", "可见的"),
                new RootAffixExample("vision", "vis（看）＋ -ion", "视力；愿景"),
                new RootAffixExample("supervise", "super-（从上）＋ vis（看）＋ -e", "监督"),
                new RootAffixExample("provide", "pro-（提前）＋ vid（看）＋ -e", "提供；准备"),
            }),
        new RootAffixEntry("root-spect", "root", "高频核心词根",
            "spect / spic", "spect",
            new[] { "spect", "spic" }, "词根", "看、观察",
            "和 vis 一样表「看」，侧重「注视、审视」：往里看 inspect 检查，回头看 respect 尊重，往外看 expect 期待。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("inspect", "in-（向内）＋ spect（看）", "检查；视察"),
                new RootAffixExample("respect", "re-（再/回头）＋ spect（看）", "尊重"),
                new RootAffixExample("expect", "ex-（向外）＋ (s)pect（看）", "期待；预料"),
                new RootAffixExample("aspect", "a-（朝向）＋ spect（看）", "方面；外貌"),
            }),
        new RootAffixEntry("root-dict", "root", "高频核心词根",
            "dict / dic", "dict",
            new[] { "dict", "dic" }, "词根", "说、宣告",
            "从 dictionary（词典＝解释话语的书）记住 dict＝说！提前说 predict，反着说 contradict，照着说 dictate。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("predict", "pre-（预先）＋ dict（说）", "预测；预言"),
                new RootAffixExample("contradict", "contra-（相反）＋ dict（说）", "反驳；矛盾"),
                new RootAffixExample("indicate", "in-（指向）＋ dic（说）＋ -ate", "表明；指出"),
            }),
        new RootAffixEntry("root-act", "root", "高频核心词根",
            "act / ag", "act",
            new[] { "act", "ag" }, "词根", "做、行动、驱动",
            "act 本身就是独立词（行动、表演），衍生出超大家族：active 活跃、react 反应、interact 互动、agent 代理人。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("action", "act（行动）＋ -ion", "行动；动作"),
                new RootAffixExample("react", "re-（回、反）＋ act（行动）", "反应"),
                new RootAffixExample("interact", "inter-（相互）＋ act（行动）", "互动"),
            }),
        new RootAffixEntry("root-fact", "root", "高频核心词根",
            "fact / fect / fic", "fact",
            new[] { "fact", "fect", "fic", "fac" }, "词根", "做、制造",
            "从 factory（工厂＝制造东西的地方）记住 fact，元音一变就是 fect / fic：perfect 彻底做好，effect 做出的结果，efficient 高效的。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("factory", "fact（制造）＋ -ory（场所）", "工厂"),
                new RootAffixExample("affect", "af-（向）＋ fect（做、作用）", "影响"),
                new RootAffixExample("efficient", "ef-（出）＋ fic（做）＋ -ient", "高效的"),
            }),
        new RootAffixEntry("root-form", "root", "高频核心词根",
            "form", "form",
            new[] { "form" }, "词根", "形状、形成",
            "记住 form＝形状：统一形状 uniform，改变形状 transform，往里塑造信息 inform，按规矩塑形 formal。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("inform", "in-（向内）＋ form（塑造）", "通知；告知"),
                new RootAffixExample("transform", "trans-（转变）＋ form（形状）", "转变；改造"),
                new RootAffixExample("reform", "re-（重新）＋ form（塑造）", "改革"),
            }),
        new RootAffixEntry("root-press", "root", "高频核心词根",
            "press", "press",
            new[] { "press" }, "词根", "压、按",
            "就是常见词 press（按压、印刷）！往里压 impress（留下深刻印象），往外压 express（表达），往下压 depress（沮丧）。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("express", "ex-（向外）＋ press（压）", "表达；快递"),
                new RootAffixExample("impress", "im-（向内）＋ press（压印）", "使印象深刻"),
                new RootAffixExample("depress", "de-（向下）＋ press（压）", "使沮丧；压低"),
                new RootAffixExample("compress", "com-（一起）＋ press（压）", "压缩"),
            }),
        new RootAffixEntry("root-struct", "root", "高频核心词根",
            "struct", "struct",
            new[] { "struct" }, "词根", "建造、搭建",
            "画面是搭积木盖房子：一起搭 construct 建造，往下拆 destruct 破坏，往里建知识 instruct 指导，搭出的架子 structure 结构。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("structure", "struct（建造）＋ -ure", "结构；建筑物"),
                new RootAffixExample("construct", "con-（共同）＋ struct（建造）", "建造；构建"),
                new RootAffixExample("instruct", "in-（向内）＋ struct（构建）", "指导；教授"),
                new RootAffixExample("destroy", "de-（向下）＋ stroy（struct 变体）", "破坏"),
            }),
        new RootAffixEntry("root-rupt", "root", "高频核心词根",
            "rupt", "rupt",
            new[] { "rupt" }, "词根", "破、裂、断",
            "画面感超强的词根！银行破了 bankrupt 破产，火山向外喷破 erupt 爆发，中间打断 interrupt 打断，突然断开 abrupt。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("interrupt", "inter-（中间）＋ rupt（断）", "打断；中断"),
                new RootAffixExample("erupt", "e-（向外）＋ rupt（破）", "爆发；喷发"),
                new RootAffixExample("bankrupt", "bank（银行）＋ rupt（破）", "破产的"),
                new RootAffixExample("abrupt", "ab-（分开）＋ rupt（断）", "突然的；唐突的"),
            }),
        new RootAffixEntry("root-tract", "root", "高频核心词根",
            "tract", "tract",
            new[] { "tract" }, "词根", "拉、拖、抽",
            "想象拖拉机 tractor！拉过来 attract 吸引，往外抽 extract 提取，往回拉 retract 撤回，把注意力拉偏 distract 分心。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("attract", "at-（向）＋ tract（拉）", "吸引"),
                new RootAffixExample("distract", "dis-（分开）＋ tract（拉）", "使分心"),
                new RootAffixExample("extract", "ex-（向外）＋ tract（抽拉）", "提取；摘录"),
                new RootAffixExample("contract", "con-（拉到一起）＋ tract（拉）", "合同；收缩"),
            }),
        new RootAffixEntry("root-fer", "root", "高频核心词根",
            "fer", "fer",
            new[] { "fer" }, "词根", "带来、拿、承载",
            "高中和四六级最爱考的词根之一：offer 提供，prefer 更喜欢（放在前面），transfer 转移，differ 不同（分开拿），refer 提及。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("prefer", "pre-（在前）＋ fer（拿）", "更喜欢"),
                new RootAffixExample("transfer", "trans-（跨越）＋ fer（带）", "转移；转账"),
                new RootAffixExample("offer", "of-（向）＋ fer（带去）", "提供"),
                new RootAffixExample("differ", "dif-（分开）＋ fer（带）", "不同；有差异"),
            }),
        new RootAffixEntry("root-ject", "root", "高频核心词根",
            "ject", "ject",
            new[] { "ject" }, "词根", "投、扔、射",
            "想象喷气机 jet 把东西高速扔出去：往回扔 reject 拒绝，往里打 inject 注射，往前投 project 项目/投影，对面扔 object 反对/物体。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("reject", "re-（向回）＋ ject（扔）", "拒绝"),
                new RootAffixExample("inject", "in-（向内）＋ ject（射）", "注射；注入"),
                new RootAffixExample("project", "pro-（向前）＋ ject（投射）", "项目；投影"),
                new RootAffixExample("object", "ob-（相对）＋ ject（扔）", "物体；反对"),
            }),
        new RootAffixEntry("root-pos", "root", "高频核心词根",
            "pos / pose / pon", "pose",
            new[] { "pose", "pos", "pon" }, "词根", "放、放置",
            "从 position（位置＝放的地方）记住 pos/pose/pon＝放：放一起 compose 组成，放外面 expose 暴露，放对面 oppose 反对，往后放 postpone 推迟。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("compose", "com-（一起）＋ pose（放）", "组成；作曲"),
                new RootAffixExample("expose", "ex-（向外）＋ pose（放）", "暴露；揭露"),
                new RootAffixExample("oppose", "op-（相对）＋ pose（放）", "反对"),
                new RootAffixExample("deposit", "de-（向下）＋ pos（放）＋ -it", "存款；沉淀"),
            }),
        new RootAffixEntry("root-mit", "root", "高频核心词根",
            "mit / miss", "miss",
            new[] { "mit", "miss" }, "词根", "送、发、放出",
            "记住 mission（任务＝派出去办的事）和 message！允许通过 permit，送进去 admit 承认，送出去 submit 提交，发射出去 emit。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("permit", "per-（通过）＋ mit（送）", "允许；许可证"),
                new RootAffixExample("admit", "ad-（向内）＋ mit（放进）", "承认；准许进入"),
                new RootAffixExample("submit", "sub-（向下）＋ mit（送）", "提交；屈服"),
                new RootAffixExample("dismiss", "dis-（分开）＋ miss（送走）", "解散；解雇"),
            }),
        new RootAffixEntry("root-duc", "root", "高频核心词根",
            "duc / duct", "duct",
            new[] { "duc", "duct" }, "词根", "引导、带领",
            "教育 educate 就是把潜能「引导出来」（e-＋duc），介绍 introduce 是「引进去」，生产 produce 是「往前引出」。",
            IsStarter: true, Examples: new[]
            {
                new RootAffixExample("introduce", "intro-（向内）＋ duc（引）＋ -e", "介绍；引入"),
                new RootAffixExample("produce", "pro-（向前）＋ duc（引出）＋ -e", "生产；产出"),
                new RootAffixExample("educate", "e-（向外）＋ duc（引导）＋ -ate", "教育"),
                new RootAffixExample("conduct", "con-（共同）＋ duct（引导）", "指挥；实施"),
            }),
        new RootAffixEntry("root-cept", "root", "高频核心词根",
            "cap / cept / ceiv", "cept",
            new[] { "cept", "cap", "ceiv", "cip" }, "词根", "拿、取、抓",
            "高频变身词根：accept 拿过来（接受），except 拿到外面（除了），receive 拿回来（收到），concept 拿到一起的想法（概念）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("accept", "ac-（向）＋ cept（拿取）", "接受"),
                new RootAffixExample("except", "ex-（向外）＋ cept（拿）", "除……之外"),
                new RootAffixExample("concept", "con-（一起）＋ cept（抓）", "概念"),
                new RootAffixExample("receive", "re-（回）＋ ceiv（拿）＋ -e", "收到"),
            }),
        new RootAffixEntry("root-cess", "root", "高频核心词根",
            "ced / ceed / cess", "cess",
            new[] { "cess", "ced", "ceed" }, "词根", "走、前进、让步",
            "往前走 proceed / process（过程），走进去 access（通道），走超过 exceed（超出），紧跟着走 succeed（成功）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("process", "pro-（向前）＋ cess（走）", "过程；处理"),
                new RootAffixExample("access", "ac-（朝向）＋ cess（走）", "接近；通道"),
                new RootAffixExample("succeed", "suc-（紧跟在后）＋ ceed（走）", "成功；继承"),
                new RootAffixExample("exceed", "ex-（向外）＋ ceed（走）", "超过"),
            }),
        new RootAffixEntry("root-vent", "root", "高频核心词根",
            "ven / vent", "vent",
            new[] { "vent", "ven" }, "词根", "来、到来",
            "走进来 invent（发明＝找到新点子），走出来 event（事件），挡在前面不让来 prevent（阻止），聚在一起 convene。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("event", "e-（出来）＋ vent（来）", "事件；大事"),
                new RootAffixExample("prevent", "pre-（在前）＋ vent（来）", "阻止；预防"),
                new RootAffixExample("invent", "in-（进入）＋ vent（来到）", "发明"),
                new RootAffixExample("adventure", "ad-（向）＋ vent（来）＋ -ure", "冒险"),
            }),
        new RootAffixEntry("root-vers", "root", "高频核心词根",
            "vert / vers", "vers",
            new[] { "vers", "vert" }, "词根", "转、转向",
            "往回转 reverse（相反），转向不同方向 diverse（多样的），合转向一处 universe（宇宙），聊天你来我往 converse。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("reverse", "re-（向回）＋ vers（转）＋ -e", "反转；相反的"),
                new RootAffixExample("diverse", "di-（分开）＋ vers（转）＋ -e", "多样的"),
                new RootAffixExample("convert", "con-（全部）＋ vert（转）", "转换；转变"),
                new RootAffixExample("universe", "uni-（一）＋ vers（转）＋ -e", "宇宙"),
            }),
        new RootAffixEntry("root-sist", "root", "高频核心词根",
            "sist / stat / sta", "sist",
            new[] { "sist", "stat", "sta" }, "词根", "站立、停留",
            "和 stand 同源！站旁边帮忙 assist（协助），站对面挡住 resist（抵抗），始终站稳 persist（坚持），站在一起组成 consist。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("assist", "as-（向旁）＋ sist（站）", "协助；帮助"),
                new RootAffixExample("resist", "re-（反）＋ sist（站）", "抵抗；忍住"),
                new RootAffixExample("persist", "per-（始终）＋ sist（站）", "坚持"),
                new RootAffixExample("consist", "con-（共同）＋ sist（站）", "由……组成"),
            }),
        new RootAffixEntry("root-tend", "root", "高频核心词根",
            "tend / tens / tent", "tend",
            new[] { "tend", "tens", "tent" }, "词根", "伸展、拉紧、趋向",
            "往外伸 extend（延长），把注意力伸向 attend（出席/注意），内心伸向打算 intend（打算），拉得很紧 tension（紧张）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("extend", "ex-（向外）＋ tend（伸）", "延伸；扩大"),
                new RootAffixExample("attend", "at-（向）＋ tend（伸展注意）", "参加；照料"),
                new RootAffixExample("intend", "in-（向内）＋ tend（伸）", "打算；意图"),
                new RootAffixExample("tension", "tens（拉紧）＋ -ion", "紧张；张力"),
            }),
        new RootAffixEntry("root-pend", "root", "高频核心词根",
            "pend / pens", "pend",
            new[] { "pend", "pens" }, "词根", "悬挂、称量、花费",
            "古时称金银要挂在天平上，所以 pend / pens 兼有「挂」和「花钱」：depend 挂在下面（依赖），suspend 吊起（暂停），expense 花出去（开销）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("depend", "de-（向下）＋ pend（挂）", "依靠；取决于"),
                new RootAffixExample("independent", "in-（不）＋ depend ＋ -ent", "独立的"),
                new RootAffixExample("suspend", "sus-（在下方）＋ pend（挂）", "暂停；悬挂"),
                new RootAffixExample("expense", "ex-（向外）＋ pens（花费）＋ -e", "费用；开支"),
            }),
        new RootAffixEntry("root-graph", "root", "高频核心词根",
            "graph / gram", "graph",
            new[] { "graph", "gram" }, "词根", "写、画、记录",
            "用光来画 photograph（照片），写地球模样 geography（地理），写人生故事 biography（传记），写出的图 diagram（图表）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("photograph", "photo（光）＋ graph（画）", "照片"),
                new RootAffixExample("geography", "geo（地球）＋ graph（写画）＋ -y", "地理"),
                new RootAffixExample("biography", "bio（生命）＋ graph（写）＋ -y", "传记"),
                new RootAffixExample("paragraph", "para-（旁边）＋ graph（写）", "段落"),
            }),
        new RootAffixEntry("root-scrib", "root", "高频核心词根",
            "scrib / script", "script",
            new[] { "scrib", "script" }, "词根", "写、抄写",
            "照着写下来 describe（描述），提前写好药方 prescribe（开处方），签在下面 subscribe（订阅），手写稿 manuscript。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("describe", "de-（向下）＋ scrib（写）＋ -e", "描述"),
                new RootAffixExample("subscribe", "sub-（在下面）＋ scrib（写/签名）＋ -e", "订阅；赞成"),
                new RootAffixExample("prescribe", "pre-（提前）＋ scrib（写）＋ -e", "开处方；规定"),
            }),
        new RootAffixEntry("root-log", "root", "高频核心词根",
            "log / loqu", "log",
            new[] { "log", "loqu" }, "词根", "说、言语、道理",
            "两人对说 dialogue（对话），说抱歉的话 apology（道歉），合乎道理 logic（逻辑），列清单目录 catalog。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("dialogue", "dia-（两人间）＋ log（说）＋ -ue", "对话"),
                new RootAffixExample("apology", "apo-（离开）＋ log（说）＋ -y", "道歉"),
                new RootAffixExample("logic", "log（道理）＋ -ic", "逻辑"),
            }),
        new RootAffixEntry("root-clud", "root", "高频核心词根",
            "clud / clus", "clus",
            new[] { "clud", "clus" }, "词根", "关闭、包围",
            "和 close（关）同源！关在里面 include（包含），关在外面 exclude（排除），全部合上收尾 conclude（得出结论）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("include", "in-（向内）＋ clud（关）＋ -e", "包含"),
                new RootAffixExample("exclude", "ex-（向外）＋ clud（关）＋ -e", "排除"),
                new RootAffixExample("conclude", "con-（全部）＋ clud（关上）＋ -e", "总结；断定"),
            }),
        new RootAffixEntry("root-sid", "root", "高频核心词根",
            "sid / sed / sess", "sid",
            new[] { "sid", "sed", "sess" }, "词根", "坐、停留",
            "和 sit 同源！坐在最前面主持 president（总统/校长），长期坐住下来 reside（居住），大家坐在一起开会 session（会议/学期）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("president", "pre-（在前）＋ sid（坐）＋ -ent", "总统；主席；校长"),
                new RootAffixExample("reside", "re-（停留）＋ sid（坐）＋ -e", "居住"),
                new RootAffixExample("session", "sess（坐）＋ -ion", "会议；一段时间"),
            }),
        new RootAffixEntry("root-gress", "root", "高频核心词根",
            "grad / gress", "gress",
            new[] { "grad", "gress" }, "词根", "步、走、级别",
            "从 grade（年级/等级）记住 grad/gress＝步！一步步向前 progress（进步），一步步来 gradual（逐渐的），大步朝别人冲去 aggressive（有攻击性的）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("progress", "pro-（向前）＋ gress（步）", "进步；进展"),
                new RootAffixExample("gradual", "grad（步）＋ -ual", "逐渐的"),
                new RootAffixExample("aggressive", "ag-（朝向）＋ gress（步）＋ -ive", "有进取心的；好斗的"),
            }),
        new RootAffixEntry("root-mot", "root", "高频核心词根",
            "mov / mot / mob", "mot",
            new[] { "mot", "mov", "mob" }, "词根", "移动、推动",
            "从 move（移动）和 movie（电影＝会动的画面）记住它！往前推 promote（促进），推远 remote（遥远的），内心波动 emotion（情绪）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("emotion", "e-（向外）＋ mot（动）＋ -ion", "情绪；情感"),
                new RootAffixExample("promote", "pro-（向前）＋ mot（动）＋ -e", "促进；晋升"),
                new RootAffixExample("remote", "re-（向后）＋ mot（移）＋ -e", "遥远的；远程的"),
                new RootAffixExample("mobile", "mob（动）＋ -ile", "可移动的；手机"),
            }),
        new RootAffixEntry("root-pel", "root", "高频核心词根",
            "pel / puls", "pel",
            new[] { "pel", "puls" }, "词根", "推、驱使",
            "往外赶走 expel（开除/排出），往前推 propel（推进），心里一股冲动 impulse（冲动），强迫去做 compel。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("expel", "ex-（向外）＋ pel（推）", "驱逐；开除"),
                new RootAffixExample("compel", "com-（加强）＋ pel（推）", "强迫；迫使"),
                new RootAffixExample("impulse", "im-（向内）＋ puls（推）＋ -e", "冲动；脉冲"),
            }),
        new RootAffixEntry("root-tain", "root", "高频核心词根",
            "tain / ten / tin", "tain",
            new[] { "tain", "ten", "tin" }, "词根", "握住、保持",
            "装在里面握住 contain（包含），用手托住维持 maintain（维持），抓到手 obtain（获得），留住不放 retain（保留），持续握住 continue。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("contain", "con-（一起）＋ tain（容纳/握）", "包含；容纳"),
                new RootAffixExample("maintain", "main（手）＋ tain（握持）", "维持；维修"),
                new RootAffixExample("obtain", "ob-（向）＋ tain（拿到）", "获得"),
                new RootAffixExample("retain", "re-（向回）＋ tain（保留）", "保留；保持"),
            }),
        new RootAffixEntry("root-plic", "root", "高频核心词根",
            "plic / ply / plex", "plic",
            new[] { "plic", "ply", "plex" }, "词根", "折叠、重叠",
            "叠在一起很复杂 complicate / complex（复杂的），一层层套用 apply（应用/申请），暗藏在褶皱里 imply（暗示），回答折回去 reply。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("apply", "ap-（向）＋ ply（贴合）", "申请；应用"),
                new RootAffixExample("imply", "im-（在里面）＋ ply（折藏）", "暗示"),
                new RootAffixExample("complex", "com-（一起）＋ plex（重叠）", "复杂的"),
                new RootAffixExample("duplicate", "du（二）＋ plic（叠）＋ -ate", "复制；双倍的"),
            }),
        new RootAffixEntry("root-fin", "root", "高频核心词根",
            "fin", "fin",
            new[] { "fin" }, "词根", "结束、界限、范围",
            "从 finish（完成）和 final（最终的）记住 fin＝界限/终点！划定界限 define（下定义），划定在里面 confine（限制），没有界限 infinite（无限的）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("final", "fin（终点）＋ -al", "最终的"),
                new RootAffixExample("define", "de-（向下划）＋ fin（界限）＋ -e", "定义；界定"),
                new RootAffixExample("confine", "con-（全部）＋ fin（界限）＋ -e", "限制；禁闭"),
                new RootAffixExample("infinite", "in-（无）＋ fin（界限）＋ -ite", "无限的"),
            }),
        new RootAffixEntry("root-man", "root", "高频核心词根",
            "man / manu", "man",
            new[] { "man", "manu" }, "词根", "手、手工",
            "注意作词根时常表「手」而不是「男人」！手工做的 manual（手动的/手册），手把手打理 manage（管理），手工制造 manufacture。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("manual", "manu（手）＋ -al", "手动的；手册"),
                new RootAffixExample("manage", "man（手）＋ -age", "管理；设法做到"),
                new RootAffixExample("manufacture", "manu（手）＋ fact（制造）＋ -ure", "制造；生产"),
            }),
        new RootAffixEntry("root-sign", "root", "高频核心词根",
            "sign", "sign",
            new[] { "sign" }, "词根", "记号、标志、签字",
            "就是常见词 sign（标志、签名）！提前画好蓝图记号 design（设计），分配任务打上名字 assign（分配），签字离职 resign（辞职），有重要意义 significant。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("design", "de-（画下）＋ sign（标记）", "设计"),
                new RootAffixExample("assign", "as-（向）＋ sign（标记）", "分配；指派"),
                new RootAffixExample("resign", "re-（退回）＋ sign（签字）", "辞职"),
                new RootAffixExample("significant", "sign（标志）＋ fic（做）＋ -ant", "重要的；显著的"),
            }),
        new RootAffixEntry("root-cred", "root", "高频核心词根",
            "cred", "cred",
            new[] { "cred" }, "词根", "相信、信用",
            "从 credit card（信用卡）记住 cred＝相信！不敢相信 incredible（难以置信的），值得相信 credible（可信的）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("credit", "cred（信任）＋ -it", "信用；学分；赞扬"),
                new RootAffixExample("incredible", "in-（不）＋ cred（信）＋ -ible", "难以置信的"),
                new RootAffixExample("credible", "cred（信）＋ -ible", "可信的"),
            }),
        new RootAffixEntry("root-aud", "root", "高频核心词根",
            "aud / audi", "aud",
            new[] { "aud", "audi" }, "词根", "听",
            "从 audio（音频）记住 aud＝听！听众 audience，听得见的 audible，当面听账 audit（审计/旁听）。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("audience", "audi（听）＋ -ence", "观众；听众"),
                new RootAffixExample("audio", "audi（听）＋ -o", "音频的；声音"),
                new RootAffixExample("audible", "aud（听）＋ -ible", "听得见的"),
            }),
        new RootAffixEntry("root-voc", "root", "高频核心词根",
            "voc / vok", "voc",
            new[] { "voc", "vok" }, "词根", "声音、喊、召唤",
            "和 voice（声音）同源！词汇 vocabulary，大声支持 advocate（提倡），往外唤起回忆 evoke（唤起），激怒 provoke。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("vocabulary", "voc（词/声）＋ -abulary", "词汇；词汇量"),
                new RootAffixExample("advocate", "ad-（向）＋ voc（喊）＋ -ate", "提倡；拥护者"),
                new RootAffixExample("provoke", "pro-（向前）＋ vok（喊/激）＋ -e", "激怒；引发"),
            }),
        new RootAffixEntry("root-cur", "root", "高频核心词根",
            "cur / curr / curs", "cur",
            new[] { "cur", "curr", "curs" }, "词根", "跑、流；关心",
            "① 跑/流动：current 水流/当前的，occur 跑过来发生，course 跑道/课程。② 关心：accurate 细心照料→准确的，secure 无忧的→安全的。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("current", "curr（流动）＋ -ent", "当前的；水流"),
                new RootAffixExample("occur", "oc-（向）＋ cur（跑）", "发生；出现"),
                new RootAffixExample("accurate", "ac-（加强）＋ cur（细心）＋ -ate", "准确的"),
            }),
        new RootAffixEntry("root-viv", "root", "高频核心词根",
            "viv / vit / bio", "viv",
            new[] { "viv", "vit", "bio" }, "词根", "生命、活",
            "拉丁词根 viv/vit 和希腊词根 bio 都表「生命」：survive 幸存，vivid 栩栩如生的，vital 至关重要的，vitamin 维生素，biology 生物学。",
            IsStarter: false, Examples: new[]
            {
                new RootAffixExample("survive", "sur-（超过）＋ viv（活）＋ -e", "幸存"),
                new RootAffixExample("vivid", "viv（活）＋ -id", "生动的；鲜明的"),
                new RootAffixExample("vital", "vit（生命）＋ -al", "至关重要的"),
                new RootAffixExample("biology", "bio（生命）＋ -logy（学科）", "生物学"),
            }),
        new RootAffixEntry("root-tele", "root", "高频核心词根",
            "tele / geo / micro", "tele",
            new[] { "tele", "geo", "micro" }, "词根", "远（tele）/ 地球（geo）/ 微小（micro）",
            "三个最容易在科技和日常词里秒认的希腊词根：tele- 远（telephone 电话、television 电视）、geo- 地球（geography 地理）、micro- 微小（microwave 微波）。",
            false, new[]
            {
                new RootAffixExample("telephone", "tele（远）＋ phone（声音）", "电话"),
                new RootAffixExample("geography", "geo（地球）＋ graphy（写画）", "地理"),
                new RootAffixExample("microwave", "micro（微）＋ wave（波）", "微波；微波炉"),
            }),
    };

    /// <summary>
    /// Static field initialisers run in textual order. This lookup is built from Entries, so
    /// Entries must stay declared above it. If Entries is moved below, BuildVariantLookup reads a
    /// null list during type initialisation, and every member of the class then fails with
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<RootAffixEntry>> VariantLookup = BuildVariantLookup();

    /// <summary>
    /// Called once, from the VariantLookup initialiser. It files each entry under the normalised
    /// key of every one of its variants, and each key's list keeps Entries order. FindByForm relies
    /// on that order when it falls back to matches[0]. For example, pre-in-neg and pre-in-dir both
    /// list in-, im-, il- and ir-. So whatever keys those four forms normalise to, each of those
    /// lists holds pre-in-neg ahead of pre-in-dir.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<RootAffixEntry>> BuildVariantLookup()
    {
        // The map ignores case, as does the dictionary copied from it below. So keys that differ
        // only in case share one list whatever the normaliser returns.
        var map = new Dictionary<string, List<RootAffixEntry>>(StringComparer.OrdinalIgnoreCase);
        // Entries is read here during type initialisation. Visiting it front to back is what puts
        // each key's entries in Entries order: pre-in-neg is reached before pre-in-dir, so every
        // key their shared variants produce lists pre-in-neg first. FindByForm's negative and
        // inward FirstOrDefault scans and its matches[0] fallback all depend on this order.
        foreach (var entry in Entries)
        {
            // Only the Variants list is indexed. Form, the display text such as 'in- / im-（向内）',
            // is never split or used as a key, so a spelling counts for FindByForm only if it
            // appears among an entry's variants. An entry with an empty Variants list would be
            // missing from this lookup, though Search and FindById would still reach it.
            foreach (var variant in entry.Variants)
            {
                // The same normaliser is used by FindByForm and GetSearchKeys. Keys built any
                // other way would never be found by those lookups.
                var key = MnemonicParts.NormalizeFormKey(variant);
                // TryGetValue on the case-insensitive map finds the list already created for this
                // key by an earlier variant, whether that variant came from this entry or an
                // earlier one. The current entry is then added to that shared list below instead
                // of starting a new one.
                if (!map.TryGetValue(key, out var list))
                {
                    // The chained assignment stores the new list in the map and in the local
                    // together, so the Contains and Add below work on the very list the map holds.
                    // Without it, entries for a key seen for the first time would be added to a
                    // list the map never saw.
                    map[key] = list = new List<RootAffixEntry>();
                }

                // An entry whose variants normalise to the same key must appear only once under
                // that key. Otherwise its list would hold a duplicate, Count would exceed 1, and
                // FindByForm would take the disambiguation path for a form that only one entry
                // owns.
                if (!list.Contains(entry))
                {
                    // Entries arrive in Entries order, and each is appended at most once per key.
                    // So a list's order is Entries order with no repeats. For example, a key
                    // shared by two entries ends up as a two-item list, which the copy below turns
                    // into a two-element array.
                    list.Add(entry);
                }
            }
        }

        // Hands out fixed-size arrays in place of the working lists, with the same
        // case-insensitive key comparison.
        return map.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<RootAffixEntry>)pair.Value.ToArray(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null, empty or whitespace id returns null. Otherwise the trimmed id is compared with each
    /// Id, ignoring case. The scan is linear and the first match wins.
    /// </summary>
    public static RootAffixEntry? FindById(string? id)
    {
        // IsNullOrWhiteSpace covers null, empty and all-space ids in one test. Running it first
        // also guarantees that id is not null when the lambda below calls id.Trim(), so the
        // trimmed comparison cannot meet a null reference.
        if (string.IsNullOrWhiteSpace(id))
        {
            // No entry has a blank Id, so returning null here gives the same answer a full scan
            // would, without walking the list.
            return null;
        }

        // Trimming means an id with surrounding spaces still finds its entry.
        return Entries.FirstOrDefault(
            e => e.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves a written form to one entry. A form owned by a single entry returns it directly.
    /// Ambiguous forms are tried in a fixed order: a negative hint first, then an inward hint, then
    /// Entries order. For example, "im-" with meaning "向内" has no 不/无/非 in it, but 内 marks it
    /// inward, so it returns pre-in-dir. "im-" with no meaning returns pre-in-neg. A null, empty or
    /// whitespace form returns null.
    /// </summary>
    public static RootAffixEntry? FindByForm(string? form, string? meaning = null, string? role = null)
    {
        if (string.IsNullOrWhiteSpace(form))
        {
            return null;
        }

        // Only this key selects candidates. The meaning and role hints read below can choose among
        // the entries listed under the key, but they never bring in an entry that the form itself
        // does not reach.
        var key = MnemonicParts.NormalizeFormKey(form);
        // As built, every list holds at least one entry. The Count check keeps matches[0] below
        // from throwing if that ever changes.
        if (!VariantLookup.TryGetValue(key, out var matches) || matches.Count == 0)
        {
            // Null here, rather than a guess, tells callers the form is not in the guide.
            // GetSearchKeys handles that null by searching only the caller's own key, so unknown
            // forms still reach the word-library search.
            return null;
        }

        // An entry that is alone under its form is returned without looking at meaning or role,
        // even when they contradict it.
        if (matches.Count == 1)
        {
            // Meaning and role are not read at all on this path, so hint text has no effect on
            // forms that only one entry owns. A caller passing a negative role with such a form
            // gets the single owner back, whatever that entry's own role says.
            return matches[0];
        }

        // A null meaning or role becomes empty text, so none of the character tests below can
        // match.
        var roleText = role ?? "";
        // From here on, roleText and meaningText hold only the caller's hints. The candidates' own
        // Role and Meaning are read separately, inside the FirstOrDefault lambdas. So the hints
        // decide which test runs, and the entry texts decide which candidate passes it.
        var meaningText = meaning ?? "";
        // A negative hint comes from the role mentioning 否定, or from the meaning containing 不, 无
        // or 非. This test runs before the inward test. So a meaning holding both 不 and 内 resolves
        // to the negative entry when one exists.
        var negativeContext = roleText.Contains("否定", StringComparison.OrdinalIgnoreCase)
            || meaningText.Contains('不', StringComparison.OrdinalIgnoreCase)
            || meaningText.Contains('无', StringComparison.OrdinalIgnoreCase)
            || meaningText.Contains('非', StringComparison.OrdinalIgnoreCase);
        // If the hint is negative but none of the matches has a negative role, the inward test
        // still runs, and failing that, the Entries-order fallback applies.
        if (negativeContext)
        {
            // Candidates are scanned in list order, and the first whose own Role contains 否定 is
            // taken. For the shared in- forms that is pre-in-neg, whose role is 否定前缀. The role of
            // pre-in-dir is plain 前缀, so it never passes this test.
            var negative = matches.FirstOrDefault(
                m => m.Role.Contains("否定", StringComparison.OrdinalIgnoreCase));
            // Null means the negative hint found no candidate with a negative role under this key.
            // The method does not return null in that case, but carries on to the inward test.
            if (negative != null)
            {
                // Worked case: form 'il-' with meaning '不合法的' contains 不, so negativeContext is
                // true. Scanning the candidates finds pre-in-neg first, and it is returned without
                // looking at the inward characters at all.
                return negative;
            }
        }

        // Caller meanings count as inward on 内, 里, 入 or 进. The candidate entry's own meaning is
        // only checked for 内 or 入 below.
        var inward = meaningText.Contains('内', StringComparison.OrdinalIgnoreCase)
            || meaningText.Contains('里', StringComparison.OrdinalIgnoreCase)
            || meaningText.Contains('入', StringComparison.OrdinalIgnoreCase)
            || meaningText.Contains('进', StringComparison.OrdinalIgnoreCase);
        // Worked case: form 'in-' with meaning '进入' and no role contains none of 否定, 不, 无 or 非, so
        // the negative branch is skipped. Here 进 and 入 set inward, and the scan below lands on
        // pre-in-dir, whose own meaning 向内、进入、在……里面 holds both 内 and 入.
        if (inward)
        {
            // Negative-role entries are excluded here, so an inward hint never picks the negative
            // "in-" entry, even if its meaning text later gains 内 or 入.
            var inwardEntry = matches.FirstOrDefault(
                m => !m.Role.Contains("否定", StringComparison.OrdinalIgnoreCase) &&
                     (m.Meaning.Contains('内', StringComparison.OrdinalIgnoreCase)
                      || m.Meaning.Contains('入', StringComparison.OrdinalIgnoreCase)));
            // Null means the caller's meaning looked inward, yet no candidate without a negative
            // role has 内 or 入 in its own meaning. Control then falls through to the matches[0]
            // fallback rather than returning null.
            if (inwardEntry != null)
            {
                // The entry returned is the first qualifying one in list order. If two candidates
                // without a negative role both had 内 or 入 in their meanings, the one earlier in
                // Entries would win.
                return inwardEntry;
            }
        }

        // When no hint decides, the result is the earliest entry in Entries that lists this form.
        // Reordering Entries therefore changes which meaning a bare shared form such as "in-" or
        // "im-" resolves to.
        return matches[0];
    }

    /// <summary>
    /// 根词根词条返回在词库检索时应使用的 form 列表；会合并同一组里的主形式与常见变体。
    /// </summary>
    public static IReadOnlyList<string> GetSearchKeys(string? form, string? meaning = null, string? role = null)
    {
        // The key is taken from the raw form before FindByForm runs, and it is the one always
        // returned first.
        var key = MnemonicParts.NormalizeFormKey(form);
        // A normalised key under two characters yields no search keys at all. So a single
        // character never reaches the word-library search.
        if (key.Length < 2)
        {
            // An empty array, not null, is returned, so callers can loop over the result with no
            // null check. FindByForm is not called on this path.
            return Array.Empty<string>();
        }

        // The raw form and both hints go to FindByForm, so the same disambiguation applies here.
        // For example, 'im-' with a meaning holding 不 expands to the negative family's variants,
        // while a meaning holding 内 expands to the inward family's. The key computed above is used
        // here only as the first search key.
        var entry = FindByForm(form, meaning, role);
        // For an unknown form, or an entry with only one variant, the result is the caller's key,
        // not anything taken from the entry.
        if (entry == null || entry.Variants.Count <= 1)
        {
            // A one-element array holding the caller's key. For root-port, whose only variant is
            // 'port', the entry adds nothing. An unknown form reaches the same result through the
            // null test.
            return new[] { key };
        }

        // 多个同音/近形前缀（如 multi-uni-bi）若全部进库检索，会出现大量无意义噪音。
        if (entry.Id is "pre-multi" or "root-tele")
        {
            // These two entries group unrelated forms under one heading, so only the caller's own
            // key is searched. The same two Ids are kept out of the quiz pools in
            // BuildStarterQuiz, so a rename must change both places.
            return new[] { key };
        }

        // 多个前缀变体汇总成同一件事时使用主形式和完整变体，确保同根词家族不会丢。
        var keys = new List<string>(entry.Variants.Count + 1) { key };
        // Variants are appended in the order the entry lists them, after the caller's key. For
        // pre-in-neg looked up as 'im-', the list begins with the im- key, then adds the keys of
        // in-, il- and ir-, and skips any key already present, so the im- key does not appear
        // twice.
        foreach (var variant in entry.Variants)
        {
            // Each variant passes through the same normaliser as the caller's form, so the keys
            // compare like with like before the duplicate check.
            var normalized = MnemonicParts.NormalizeFormKey(variant);
            // Two tests guard each add. Short keys are dropped, matching the early exit for the
            // caller's form, and duplicates are skipped ignoring case. pre-ex lists 'e-', so its
            // key joins the list only if it normalises to at least two characters.
            if (normalized.Length >= 2 && !keys.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                // List.Contains with a comparer rescans the list each time, so building keys costs
                // roughly the square of the variant count. In the built data an entry has at most
                // nine variants, as pre-ad does, so that stays small.
                keys.Add(normalized);
            }
        }

        // Each call returns a newly built list; nothing is cached between calls.
        return keys;
    }

    /// <summary>
    /// The exact role strings are matched first. Switch arms are tried in order, so the Contains
    /// arms must stay after them. Compound roles such as "形/名后缀" and "动/形后缀" only reach a note
    /// through the Contains("后缀") arm. A null role skips every arm and returns "构词成分".
    /// </summary>
    public static string RoleBeginnerNote(string? role) => role switch
    {
        "否定前缀" => "前缀 · 把词义转向否定或相反，通常不改词性",
        "动词前缀" => "前缀 · 把名词或形容词转化为动词",
        "前缀" => "前缀 · 改变方向、时间或程度，通常不改词性",
        "名词后缀" => "后缀 · 把单词变成名词（人、事物、行为或状态）",
        "形容词后缀" => "后缀 · 把单词变成形容词（多译作「……的」）",
        "动词后缀" => "后缀 · 把单词变成动词（多译作「使……、……化」）",
        "副词后缀" => "后缀 · 把形容词变成副词（多译作「……地」）",
        "数词后缀" => "后缀 · 构成序数词或倍数词",
        "词根" => "词根 · 决定单词的核心意思，可串联整组同源词",
        _ when role?.Contains("后缀") == true => "后缀 · 主要决定单词的词性",
        _ when role?.Contains("前缀") == true => "前缀 · 主要调节词义方向或正反",
        _ => "构词成分",
    };

    /// <summary>
    /// A null query, or one that trims to nothing, matches every entry that passes the starter and
    /// category filters. A non-empty query is a case-insensitive substring match over forms,
    /// variants, meaning, role, group, tip and example words and meanings. Results keep Entries
    /// order.
    /// </summary>
    public static IReadOnlyList<RootAffixEntry> Search(string? query, string? category = null, bool starterOnly = false)
    {
        // Trimming turns a query of only spaces into an empty one, which takes the match-all
        // branch below. It also strips padding, so ' port ' searches for 'port'.
        var q = (query ?? "").Trim();
        // The category is trimmed and lower-cased, so " Prefix " still filters to prefixes.
        var cat = (category ?? "").Trim().ToLowerInvariant();

        // Entries is filtered in declaration order, and ToArray takes a snapshot. So each call
        // returns a fresh array, and the lambda's captured q, cat and starterOnly are not read
        // again after the call returns.
        return Entries.Where(entry =>
        {
            // The starter filter is checked first and does not depend on category or query. With
            // starterOnly false, entries whose IsStarter is false, such as pre-anti, stay in.
            if (starterOnly && !entry.IsStarter)
            {
                // Returning false here skips the category and text tests for that entry entirely.
                return false;
            }

            // Only the three exact category names filter. Any other value, including "all", empty
            // or null, leaves every category in.
            if (cat is "prefix" or "root" or "suffix" &&
                !entry.Category.Equals(cat, StringComparison.OrdinalIgnoreCase))
            {
                // An entry is dropped only when the category is one of the three names and differs
                // from the entry's own. For example, with 'suffix', every prefix and root entry
                // returns false here, and only suffix entries go on to the query test.
                return false;
            }

            // An empty query matches every entry that passed the starter and category checks
            // above.
            if (q.Length == 0)
            {
                // Example: Search(null, 'prefix', true) returns each starter prefix in Entries
                // order, beginning with pre-un, pre-in-neg and pre-dis.
                return true;
            }

            // The query is not normalised the way form keys are. So "un" finds un- by substring,
            // and a one-letter query matches many entries.
            return entry.Form.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   entry.Variants.Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                   entry.Meaning.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   entry.Role.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   entry.Group.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   entry.BeginnerTip.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   entry.Examples.Any(ex =>
                       ex.Word.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                       ex.Meaning.Contains(q, StringComparison.OrdinalIgnoreCase));
        }).ToArray();
    }

    /// <summary>
    /// Builds one view per Search result, in Search order, with two store calls per entry: a
    /// preview of at most 10 family words and a full count. Cost grows with the number of entries
    /// matched.
    /// </summary>
    public static IReadOnlyList<RootAffixGuideItemView> BuildGuideItems(
        MnemonicStore store,
        Func<string, string> lookupMeaning,
        string? query = null,
        string? category = null,
        bool starterOnly = false)
    {
        // The guide shows exactly what Search returns for the same query, category and starter
        // flag.
        var entries = Search(query, category, starterOnly);
        // Capacity is the result count, since exactly one view is added for each entry matched.
        var items = new List<RootAffixGuideItemView>(entries.Count);
        // With an empty query, no category and starterOnly false, every entry in Entries is
        // visited here.
        foreach (var entry in entries)
        {
            // The preview is looked up by the entry's PrimaryKey together with its Meaning, with
            // an empty excludeWord and at most 10 words. The caller's lookupMeaning is handed to
            // the store unchanged; this method never calls it itself.
            var preview = store.FindMorphemeFamily(
                entry.PrimaryKey,
                entry.Meaning,
                excludeWord: "",
                maxCount: 10,
                lookupMeaning: lookupMeaning);
            // The count uses the same PrimaryKey and Meaning as the preview, so both describe one
            // family. It takes no limit argument, unlike the preview's maxCount of 10, so it can
            // report more words than the preview lists.
            var count = store.CountMorphemeFamily(entry.PrimaryKey, entry.Meaning);
            // Practice is offered only when the store counts at least two family words. The
            // preview length does not count toward this.
            var canPractice = count >= 2;
            // The displayed total takes the larger of the count and the preview length, so it is
            // never below the number of words shown in the preview.
            items.Add(new RootAffixGuideItemView(entry, Math.Max(count, preview.Count), preview, canPractice));
        }

        // The list is returned as built. An empty Search result gives an empty list and makes no
        // store calls.
        return items;
    }

    /// <summary>
    /// 基于导览知识库的内置小测。scope 可为 prefix（前缀）/ suffix（后缀）/ root（词根）/ all（混合）。
    /// </summary>
    public static IReadOnlyList<RootAffixQuizQuestion> BuildStarterQuiz(string scope = "starter", int count = 8, int? seed = null)
    {
        // A given seed always yields the same quiz for the same Entries and the same scope and
        // count. This holds only while every random draw comes from this one rng in the same
        // order. Adding or reordering a draw changes every later choice for that seed. Without a
        // seed, the shared Random gives a different quiz on each call.
        var rng = seed.HasValue ? new Random(seed.Value) : Random.Shared;

        // 按范围筛出题池
        var pool = scope.Trim().ToLowerInvariant() switch
        {
            "prefix" => Entries.Where(e => e.Category == "prefix" && e.Id != "pre-multi").ToArray(),
            "suffix" => Entries.Where(e => e.Category == "suffix").ToArray(),
            "root" => Entries.Where(e => e.Category == "root" && e.Id != "root-tele").ToArray(),
            "all" => Entries.Where(e => e.Id != "pre-multi" && e.Id != "root-tele").ToArray(),
            _ => Entries.Where(e => e.IsStarter).ToArray(),
        };
        // Keep this fallback ahead of the Take below. Math.Clamp throws ArgumentException when its
        // max is below its min, and that max is Math.Min(12, pool.Length), so any pool under four
        // entries would throw. The fallback assumes at least four entries in Entries are marked
        // IsStarter. If that stops holding, the quiz throws again.
        if (pool.Length < 4)
        {
            // This replaces the scoped pool rather than adding to it, so a named scope that yields
            // fewer than four entries becomes a starter quiz without telling the caller. The
            // default scope 'starter' is not a named arm; it reaches the discard arm, which
            // already yields this same starter list.
            pool = Entries.Where(e => e.IsStarter).ToArray();
        }

        // The pool is shuffled by ordering on random keys, and then between 4 and 12 questions are
        // taken, never more than the pool holds. For example, count 8 with a pool of 30 gives 8,
        // count 1 gives 4, and count 10 with a pool of 6 gives 6.
        var selected = pool
            .OrderBy(_ => rng.Next())
            .Take(Math.Clamp(count, 4, Math.Min(12, pool.Length)))
            .ToArray();

        // Questions are appended in the shuffled order of selected, so that is the order in which
        // the learner sees them.
        var questions = new List<RootAffixQuizQuestion>(selected.Length);
        // Only positions 2, 5, 8 and 11 try the example-word style. So an 8-question quiz has at
        // most two of them, and every other position uses the meaning style.
        for (var i = 0; i < selected.Length; i++)
        {
            // target supplies everything a question shows. Its Form and Meaning drive the prompt
            // and the right answer, its Category picks the distractor pool, and its BeginnerTip
            // and Examples fill the explanation and the family words in both styles.
            var target = selected[i];

            // 样式 A：例词归属选择题——需要该条目至少有 1 个例词
            if (i % 3 == 2 && target.Examples.Count > 0)
            {
                // rng.Next(n) returns 0 to n - 1, so any example of the target can be chosen. For
                // root-port, which has four examples, the index is 0 to 3, and it may pick
                // portable.
                var ex = target.Examples[rng.Next(target.Examples.Count)];
                // Distractors come from the examples of other entries in the same category. Any
                // whose meaning or word equals the chosen example's is dropped, so no distractor
                // can duplicate the right answer. Meanings are de-duplicated, and three are drawn
                // at random.
                var otherExamples = Entries
                    .Where(e => e.Id != target.Id && e.Category == target.Category)
                    .SelectMany(e => e.Examples)
                    .Where(other => !other.Meaning.Equals(ex.Meaning, StringComparison.OrdinalIgnoreCase)
                                    && !other.Word.Equals(ex.Word, StringComparison.OrdinalIgnoreCase))
                    .Select(other => other.Meaning)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(_ => rng.Next())
                    .Take(3)
                    .ToList();
                // With fewer than three distinct distractor meanings, the example style is
                // abandoned and this target falls through to the meaning style below. A random
                // example was already drawn, so that draw still advances rng.
                if (otherExamples.Count == 3)
                {
                    // Every distractor differs from ex.Meaning ignoring case, so the correct
                    // meaning appears exactly once and IndexOf always finds a valid index.
                    var exChoices = otherExamples.Append(ex.Meaning).OrderBy(_ => rng.Next()).ToArray();
                    // exCorrect is the zero-based slot where the right meaning landed after the
                    // shuffle, so it is 0 to 3 for four choices. IndexOf uses ordinary string
                    // equality, and it finds ex.Meaning because that same string was appended.
                    var exCorrect = Array.IndexOf(exChoices, ex.Meaning);
                    // Any category other than prefix or suffix is called 词根 in the prompt,
                    // matching the default arm of the prompt switch further down.
                    var roleWord = target.Category switch { "prefix" => "前缀", "suffix" => "后缀", _ => "词根" };
                    // For this style the answer is the example word, and the family key joins the
                    // form and the role. The meaning style below uses the form and the role alone.
                    questions.Add(new RootAffixQuizQuestion(
                        Prompt: $"已知{roleWord}「{target.Form}」表示「{target.Meaning}」，推测单词 {ex.Word} 最可能的意思是？",
                        Answer: ex.Word,
                        FamilyKey: target.Form + " · " + target.Role,
                        Options: exChoices,
                        CorrectIndex: exCorrect,
                        Explanation: $"{ex.Word} ＝ {ex.Formula} → {ex.Meaning}。{target.BeginnerTip}",
                        FamilyWords: target.Examples.Select(e => e.Word).ToArray()));
                    // Skips the meaning style, so each selected target yields exactly one
                    // question.
                    continue;
                }
            }

            // 样式 B：词根词缀含义选择题（兜底）
            var correctOption = target.Category == "suffix"
                ? $"{target.Role} · 表「{target.Meaning}」"
                : target.Meaning;
            // Distractors are drawn from the same category with a different meaning, and are
            // formatted exactly like the correct option so they cannot give it away by shape.
            // Suffix options carry the role, so the learner judges word class as well as meaning.
            // If the category has fewer than three other distinct options, the question simply has
            // fewer than four choices.
            var otherOptions = Entries
                .Where(e => e.Id != target.Id && e.Category == target.Category
                            && !e.Meaning.Equals(target.Meaning, StringComparison.OrdinalIgnoreCase))
                .Select(e => e.Category == "suffix" ? $"{e.Role} · 表「{e.Meaning}」" : e.Meaning)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(opt => !opt.Equals(correctOption, StringComparison.OrdinalIgnoreCase))
                .OrderBy(_ => rng.Next())
                .Take(3)
                .ToList();
            // The correct option is excluded from the distractors, so IndexOf finds it exactly
            // once.
            var optionList = otherOptions.Append(correctOption).OrderBy(_ => rng.Next()).ToArray();
            // Worked case: with pre-re as target, the meaning is 再一次、重新；向回、返回. Three other prefix
            // meanings are drawn at random and shuffled together with it. correctIndex records the
            // zero-based slot where pre-re's meaning landed, for example 2 if it became the third
            // option.
            var correctIndex = Array.IndexOf(optionList, correctOption);

            // The hint lists at most three example words. An entry with no examples leaves the
            // hint empty inside the prompt's brackets.
            var exampleHint = string.Join("、", target.Examples.Take(3).Select(e => e.Word));
            // Any category other than prefix or suffix is worded as a root question.
            var prompt = target.Category switch
            {
                "prefix" => $"前缀「{target.Form}」（常见于 {exampleHint}）通常表示什么含义？",
                "suffix" => $"单词末尾出现「{target.Form}」（如 {exampleHint}），通常是什么词性、表示什么？",
                _ => $"核心词根「{target.Form}」（常见于 {exampleHint}）的核心含义是什么？",
            };

            // The answer here is the part's form, and the family key is just the role. Questions
            // built from different entries with the same role therefore share a family key.
            questions.Add(new RootAffixQuizQuestion(
                Prompt: prompt,
                Answer: target.Form,
                FamilyKey: target.Role,
                Options: optionList,
                CorrectIndex: correctIndex,
                Explanation: $"{target.Form}（{target.Role}）＝「{target.Meaning}」。{target.BeginnerTip}",
                FamilyWords: target.Examples.Select(e => e.Word).ToArray()));
        }

        // The number of questions always equals the number of entries selected, because each loop
        // pass adds exactly one question.
        return questions;
    }
}
