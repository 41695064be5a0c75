/*
 * Holds a fixed, in-memory bank of English near-synonym groups and answers two lookups over it.
 * Each group carries a Chinese heading, a comparison dimension and one usage note per word. On
 * first use of the class, the static initializers build Groups and then a case-insensitive index
 * from each word to the groups that list it. GetSiblings and FindPair only read that index and the
 * group members. GetSiblings returns every other word that shares a group with the query, and
 * FindPair returns the first shared group with both words' notes. Both trim their input and return
 * an empty list or null for blank or unknown words.
 */
namespace MemoLex.Core
{
    /// <summary>
    /// 高中必背近义易混词「用法差异」内置语料，按口径拆分为独立模型。
    /// </summary>
    public static class WordSynonymBank
    {
        /// <summary>
        /// The order of this array matters. It sets the order of GetSiblings results. It also
        /// decides which group FindPair returns when two words share more than one group. Words are
        /// keyed case-insensitively across all groups, so adding a word that already exists
        /// elsewhere (in any casing) links the two groups for that word rather than replacing the
        /// earlier entry.
        /// </summary>
        private static readonly SynonymUsageGroup[] Groups =
        [
            new(
                "山 / 高地",
                "高度与地形形态",
                new SynonymUsageNote("mountain", "指高大险峻的高山或山脉，通常海拔较高", "常用"),
                new SynonymUsageNote("hill", "指相对低矮、坡度较缓的小山或丘陵", "常用"),
                new SynonymUsageNote("peak", "侧重尖锐突出的「山峰、山顶」，也常喻指巅峰状态", "常用"),
                new SynonymUsageNote("summit", "指山的最高顶点「顶峰」，也常指最高级峰会", "正式"),
                new SynonymUsageNote("ridge", "指长条形的「山脊、山脉分水岭」", "具体地形"),
                new SynonymUsageNote("mount", "多用于专有名词山名前（如 Mount Everest），或书面语「山峰」", "书面/专名"),
                new SynonymUsageNote("range", "指连绵成排的一整条「山脉、山系」", "集合地形")
            ),
            new(
                "绑架 / 劫持 / 抢夺",
                "语境、目的与方式",
                new SynonymUsageNote("kidnap", "多用于日常与新闻语境，常指为索要赎金或胁迫而绑架人", "常用"),
                new SynonymUsageNote("abduct", "偏法律与正式报道，强调强行、秘密带走或拐走某人", "正式/法律"),
                new SynonymUsageNote("hijack", "侧重暴力劫持飞机/车辆等交通工具，或强行操控会议/议程", "交通/喻义"),
                new SynonymUsageNote("snatch", "偏口语与动作画面感，强调突然一把夺走、抢走或掳走（常配 snatch at/up）", "口语/动作")
            ),
            new(
                "保持 / 保留",
                "保护方向与搭配对象",
                new SynonymUsageNote("retain", "偏正式，强调「牢牢留住不流失」，常用于记忆、水分、权利或人才", "正式"),
                new SynonymUsageNote("preserve", "强调「妥善保护免受破坏或腐坏」，常用于古迹、生态、传统与食物", "保护向"),
                new SynonymUsageNote("maintain", "强调「持续投入以维持水平或运转」，如关系、秩序、健康与设备", "维持向"),
                new SynonymUsageNote("keep", "最通用口语，泛指继续拥有、保存或保持某种状态", "通用"),
                new SynonymUsageNote("conserve", "强调「节约使用、防止浪费」，常用于能源、水源与自然资源", "节约向")
            ),
            new(
                "反对 / 抵制",
                "词性边界与表达方式",
                new SynonymUsageNote("against", "介词（不能独立作谓语），须搭配动词构成 be / vote / fight against", "介词"),
                new SynonymUsageNote("oppose", "正式及物动词，直接接宾语，指公开反对某项政策、计划或观点", "正式及物"),
                new SynonymUsageNote("resist", "侧重「抵制诱惑、抗拒压力或变化」，带有用力顶住的对抗感", "对抗向"),
                new SynonymUsageNote("object", "不及物动词，指在讨论或会议中口头提出异议，须搭配 object to", "不及物+to"),
                new SynonymUsageNote("protest", "指公开抗议、游行或强烈声明反对（可配 protest against）", "公开抗议")
            ),
            new(
                "改善 / 提高",
                "提升方向与适用对象",
                new SynonymUsageNote("improve", "最通用，指整体质量、技能、成绩或状况由差变好或更好", "通用"),
                new SynonymUsageNote("enhance", "偏正式，指在原本不错的基础上进一步提升价值、美感、效率或吸引力", "正式提升"),
                new SynonymUsageNote("promote", "侧重「推动发展、促进增长」，也指职位晋升或商品促销", "推动向"),
                new SynonymUsageNote("upgrade", "侧重通过更新换代使设备、软件、服务或规格「升级」", "更新升级"),
                new SynonymUsageNote("amend", "偏正式/法律语境，指修订法规、条文、协议或书面方案", "修订条文"),
                new SynonymUsageNote("refine", "侧重「精炼、打磨细节」，使方法、语言或工艺更纯粹精准", "精细打磨")
            ),
            new(
                "大 / 巨大",
                "度量维度与语气强弱",
                new SynonymUsageNote("big", "最通用口语，泛指体积、规模或程度大，可修饰具体或抽象名词", "通用"),
                new SynonymUsageNote("large", "偏正式，侧重面积、数量、容量或尺码大，通常不直接形容人的性格", "数量/面积"),
                new SynonymUsageNote("huge", "语气较强，强调体积或数量极其庞大，远超常态", "强程度"),
                new SynonymUsageNote("enormous", "偏书面，强调规模、影响或工作量极其巨大", "书面强程度"),
                new SynonymUsageNote("vast", "侧重「幅员辽阔、广袤无垠」，多修饰地域、海洋、空间或巨大数额", "广度向"),
                new SynonymUsageNote("great", "多带抽象与赞叹感，侧重「伟大、重大、程度极深」", "抽象/赞叹")
            ),
            new(
                "快 / 迅速",
                "速度类型与修饰对象",
                new SynonymUsageNote("fast", "侧重人或物体本身的移动速度、运行速度快（如 fast car / run fast）", "移动速度"),
                new SynonymUsageNote("quick", "侧重反应敏捷、动作耗时短、干净利落（如 quick reply / quick glance）", "反应耗时"),
                new SynonymUsageNote("rapid", "偏正式书面，多形容变化、增长、发展或心跳势头迅猛", "变化趋势"),
                new SynonymUsageNote("swift", "偏书面/文学，强调轻快敏捷、行云流水般迅速", "敏捷流畅"),
                new SynonymUsageNote("prompt", "侧重「及时、毫不拖延」，常用于回复、付款或行动", "及时响应")
            ),
            new(
                "看 / 观察",
                "视线方式与专注程度",
                new SynonymUsageNote("see", "强调视觉结果「看见、看到」，不强调刻意动作", "结果向"),
                new SynonymUsageNote("look", "强调有意识地把目光投向某处，接宾语时须加 at", "动作向"),
                new SynonymUsageNote("watch", "强调专注、持续地观看动态画面、比赛、表演或变化", "持续动态"),
                new SynonymUsageNote("observe", "偏正式，指科学、细致地观察规律/现象，或遵守法规", "正式观察"),
                new SynonymUsageNote("notice", "侧重无意或敏锐地「注意到、察觉到」某个细节", "察觉细节"),
                new SynonymUsageNote("glance", "强调「匆匆瞥一眼」便移开视线（常配 glance at）", "短暂一瞥"),
                new SynonymUsageNote("stare", "强调睁大眼睛长时间目不转睛地「盯着看」（常配 stare at）", "长时间盯")
            ),
            new(
                "获得 / 得到",
                "获取途径与努力程度",
                new SynonymUsageNote("get", "最通用口语，不区分主动争取还是被动收到", "通用"),
                new SynonymUsageNote("obtain", "偏正式，指经过努力、申请或按正规手续取得某物", "正式取得"),
                new SynonymUsageNote("acquire", "侧重经长期积累逐渐习得技能、知识、习惯，或商业收购", "积累习得"),
                new SynonymUsageNote("gain", "侧重经过竞争或努力赢得好处、经验、增长或优势", "赢得增量"),
                new SynonymUsageNote("earn", "侧重凭劳动、付出或出色表现理应「赚得/赢得」报酬或尊重", "付出回报"),
                new SynonymUsageNote("achieve", "侧重克服困难后最终「达成」目标、成绩或成就", "达成目标")
            ),
            new(
                "说 / 表达",
                "交际方向与语法结构",
                new SynonymUsageNote("say", "强调说出的具体话语内容，后直接接话语或 that 从句", "内容向"),
                new SynonymUsageNote("speak", "强调开口发声、发表演讲或讲某种语言（speak English）", "发声/语言"),
                new SynonymUsageNote("talk", "侧重双方或多方双向交谈聊天（常配 talk to / with / about）", "双向交流"),
                new SynonymUsageNote("tell", "强调把信息、事实或故事「告知」某人，常带双宾语 tell sb sth", "告知对象"),
                new SynonymUsageNote("state", "偏正式书面，指明确、郑重地陈述观点、条款或事实", "正式陈述"),
                new SynonymUsageNote("express", "侧重把内在的情感、想法、谢意或态度表达出来", "表达情意")
            ),
            new(
                "改变 / 修改",
                "改动幅度与目的",
                new SynonymUsageNote("change", "最通用，可指彻底更换或外观/性质变化", "通用"),
                new SynonymUsageNote("alter", "侧重局部改动尺寸、细节或计划，整体本质保持不变", "局部微改"),
                new SynonymUsageNote("modify", "偏正式，指为更适合需求而作适度调整、修饰或放宽限制", "适度调整"),
                new SynonymUsageNote("adjust", "侧重微调位置、参数或心态以达到匹配或适应（常配 adjust to）", "校准适应"),
                new SynonymUsageNote("transform", "强调彻底、脱胎换骨式的形态或本质转变", "彻底蜕变"),
                new SynonymUsageNote("revise", "侧重审阅后修订文稿、方案，或在英式英语中指复习功课", "审阅修订")
            ),
            new(
                "重要 / 关键",
                "重要程度与侧重维度",
                new SynonymUsageNote("important", "最通用，泛指有价值、值得重视", "通用"),
                new SynonymUsageNote("significant", "偏正式，强调具有深远影响、统计显著性或特殊意义", "影响显著"),
                new SynonymUsageNote("crucial", "强调处于决定成败的「关键节点」", "决定成败"),
                new SynonymUsageNote("vital", "语气最强，指「生死攸关、不可或缺」的核心命脉", "生死攸关"),
                new SynonymUsageNote("essential", "强调构成事物本身「最基本且不可缺少」的要素", "本质必需"),
                new SynonymUsageNote("primary", "侧重顺序与层级上的「首要的、最主要的」", "首要层级")
            ),
            new(
                "减少 / 下降",
                "变化方式与主被动",
                new SynonymUsageNote("reduce", "多作及物动词，强调人为采取措施使数量、成本或程度降低", "主动降低"),
                new SynonymUsageNote("decrease", "偏中性客观，指数量、温度或比率逐渐减少（可及物/不及物）", "客观递减"),
                new SynonymUsageNote("decline", "侧重持续走低、衰退，也常作及物动词表「礼貌婉拒」", "衰退/婉拒"),
                new SynonymUsageNote("shrink", "强调体积、规模、市场份额或衣物「收缩变小」", "体积收缩"),
                new SynonymUsageNote("drop", "侧重数值、温度或价格「明显/突然下跌」", "突然下跌"),
                new SynonymUsageNote("plunge", "语气很强，强调「暴跌、骤降」", "剧烈骤降")
            ),
            new(
                "增加 / 增长",
                "增长方向与及物性",
                new SynonymUsageNote("increase", "最通用，指数量、幅度或程度增加（可及物/不及物）", "通用"),
                new SynonymUsageNote("grow", "侧重自然成长、规模逐步扩大或人数/经济稳步增长", "自然成长"),
                new SynonymUsageNote("expand", "强调向四周「扩张」面积、业务版图、词汇量或影响力", "范围扩张"),
                new SynonymUsageNote("rise", "不及物动词，指价格、水平、水位等自行上升（不直接接宾语）", "自行上升"),
                new SynonymUsageNote("boost", "及物动词，强调外力助推使其显著「提振、跃升」（如 boost confidence）", "外力提振")
            ),
            new(
                "允许 / 批准",
                "正式度与许可权限",
                new SynonymUsageNote("allow", "中性通用，指不加阻止地允许（allow sb to do）", "通用"),
                new SynonymUsageNote("permit", "更正式，多指基于规章、法律或官方条例的书面许可", "规章许可"),
                new SynonymUsageNote("let", "最口语随意，后接不带 to 的动词原形（let sb do）", "口语随意"),
                new SynonymUsageNote("approve", "指上级、机构或委员会正式「批准、赞成」方案或申请", "正式批准"),
                new SynonymUsageNote("grant", "偏正式，指权威方慷慨或正式「授予、准予」许可、资金或权利", "正式授予")
            ),
            new(
                "发现 / 找到",
                "发现对象与方式",
                new SynonymUsageNote("find", "最通用，强调经过寻找或偶然得到的结果「找到」", "通用结果"),
                new SynonymUsageNote("discover", "指首次发现原本已存在但先前不为人知的事物、地点或规律", "首次发现"),
                new SynonymUsageNote("invent", "指凭创造力造出此前世界上不存在的新工具或方法（发明）", "创造发明"),
                new SynonymUsageNote("detect", "侧重借助仪器或敏锐感官「侦测、察觉」隐蔽迹象或故障", "侦测察觉"),
                new SynonymUsageNote("spot", "偏口语，指在众多事物中「一眼认出或发现」目标或错误", "一眼认出")
            ),
            new(
                "影响",
                "词性与作用方式",
                new SynonymUsageNote("affect", "常用作及物动词，指对人或事物产生直接作用或情感触动", "动词/直接"),
                new SynonymUsageNote("influence", "可作动/名词，侧重潜移默化、长期无形的引导或影响", "潜移默化"),
                new SynonymUsageNote("impact", "可作动/名词，强调强有力、冲击性的重大影响", "强烈冲击")
            ),
            new(
                "需要 / 要求",
                "语气强弱与强制性",
                new SynonymUsageNote("need", "最通用，指客观实际需要或生活必需", "客观需要"),
                new SynonymUsageNote("require", "偏正式，指规章、条件或任务客观上「必须具备/要求」", "条件必需"),
                new SynonymUsageNote("demand", "语气强硬，指理直气壮、不容拒绝地「强烈要求」", "强硬要求"),
                new SynonymUsageNote("request", "偏正式礼貌，指客气、规范地「请求」对方协助或提供", "礼貌请求")
            ),
            new(
                "停止 / 放弃",
                "持续性与彻底程度",
                new SynonymUsageNote("stop", "最通用，指停止正在进行的动作或停下移动", "通用"),
                new SynonymUsageNote("cease", "偏正式书面，指彻底终止某种状态、活动或存在", "正式终止"),
                new SynonymUsageNote("quit", "偏口语，常指主动辞职、戒除习惯或退出比赛/程序", "主动退出"),
                new SynonymUsageNote("abandon", "强调彻底抛弃、放弃长期计划、阵地、希望或应尽责任", "彻底抛弃"),
                new SynonymUsageNote("pause", "仅指暂时停顿片刻，稍后仍会继续", "暂时停顿")
            ),
            new(
                "完成 / 实现",
                "任务难度与完成维度",
                new SynonymUsageNote("finish", "最通用，指把正在做的事情做到尾声结束", "通用结束"),
                new SynonymUsageNote("complete", "强调把欠缺的部分补齐使其「完整、齐全」（如填表、竣工）", "补齐完整"),
                new SynonymUsageNote("accomplish", "偏正式，指经过努力成功完成有一定难度的目标或任务", "克服达成"),
                new SynonymUsageNote("fulfill", "侧重「履行」承诺/职责、「满足」条件或「实现」心愿", "履约实现")
            ),
            new(
                "帮助 / 支持",
                "正式度与帮助形式",
                new SynonymUsageNote("help", "最通用，适用任何日常与书面场景", "通用"),
                new SynonymUsageNote("assist", "偏正式，侧重从旁配合、打下手式地协助完成任务", "从旁协助"),
                new SynonymUsageNote("aid", "偏正式，常指国家、机构提供人道主义、经济或医疗援助", "正式援助"),
                new SynonymUsageNote("support", "侧重精神鼓励、经济供养、立场拥护或物理支撑", "立场/经济支持")
            ),
            new(
                "害怕 / 恐惧",
                "恐惧强度与语法位置",
                new SynonymUsageNote("fear", "可作动/名词，泛指内心恐惧，或正式表达「担心不良后果」", "动名兼备"),
                new SynonymUsageNote("afraid", "形容词且通常只作表语（be afraid of/to），常用于日常礼貌表达「恐怕」", "表语形容词"),
                new SynonymUsageNote("scare", "偏口语，指突然受到惊吓或吓唬某人", "口语惊吓"),
                new SynonymUsageNote("frighten", "中性偏书面，指使人瞬间惊恐害怕", "中性惊恐"),
                new SynonymUsageNote("dread", "侧重对即将发生的不愉快之事「极度畏惧、发怵」", "预期畏惧"),
                new SynonymUsageNote("terrify", "程度最强，指令人毛骨悚然、极度惊骇", "极度惊骇")
            ),
            new(
                "清晰 / 明显",
                "清晰维度与推断方式",
                new SynonymUsageNote("clear", "通用，指思路清晰、表达明了、画面或空气澄澈透明", "通用清晰"),
                new SynonymUsageNote("obvious", "强调「显而易见」，无需任何解释人人都看得出来", "显而易见"),
                new SynonymUsageNote("evident", "偏正式，强调有充分证据或事实支撑因而「明显属实」", "有据可查"),
                new SynonymUsageNote("apparent", "既可指「表面显而易见」，也常带「表面看似如此、未必真实」之意", "表面显现"),
                new SynonymUsageNote("distinct", "侧重「界限分明、截然不同」，彼此极易区分", "界限分明"),
                new SynonymUsageNote("explicit", "侧重言辞、规定「直白明确、毫不含糊」，与 implicit 相对", "明确直白")
            ),
            new(
                "常见 / 普通",
                "参照基准",
                new SynonymUsageNote("common", "侧重「普遍常见、许多人或物共有」", "普遍共有"),
                new SynonymUsageNote("ordinary", "侧重「平平无奇、不出众」，与 special/extraordinary 相对", "平凡无奇"),
                new SynonymUsageNote("normal", "侧重「符合正常标准或常规状态」，与 abnormal 相对", "符合标准"),
                new SynonymUsageNote("usual", "侧重按惯例或个人习惯「一贯如此」（as usual）", "惯常习惯"),
                new SynonymUsageNote("typical", "侧重最能代表某一类人或事物的「典型特征」", "典型代表")
            ),
            new(
                "解决 / 处理",
                "问题类型与解决程度",
                new SynonymUsageNote("solve", "侧重找出谜题、数学题或具体难题的「确切答案/解法」", "找出解法"),
                new SynonymUsageNote("resolve", "偏正式，指彻底化解冲突、分歧、危机，或下定决心", "化解分歧"),
                new SynonymUsageNote("handle", "偏口语实用，指「应对、掌控、妥善处置」棘手局面或事务", "应对处置"),
                new SynonymUsageNote("tackle", "带有迎难而上、动手「攻克」复杂大问题的动作感", "迎难攻克"),
                new SynonymUsageNote("address", "偏正式书面，指直面并着手处理公共政策、社会或系统性议题", "正式处理议题")
            ),
            new(
                "开始 / 启动",
                "正式度与启动对象",
                new SynonymUsageNote("start", "最通用，可指开始动作、出发、启动机器或创办企业", "通用/启动"),
                new SynonymUsageNote("begin", "中性偏书面，泛指事件或过程开始（通常不用于发动机器）", "中性书面"),
                new SynonymUsageNote("launch", "指正式发起大型项目、发布新产品、发起运动或发射火箭", "正式发布"),
                new SynonymUsageNote("initiate", "偏正式，指率先启动一项制度、改革、谈判或调查流程", "率先启动")
            ),
            new(
                "建立 / 建造",
                "建造对象与抽象程度",
                new SynonymUsageNote("build", "最通用，既可建造具体建筑，也可逐步建立关系、信任或团队", "通用建造"),
                new SynonymUsageNote("establish", "偏正式，指创立机构、公司、制度或确立稳固的声誉与联系", "正式确立"),
                new SynonymUsageNote("found", "侧重筹资奠基、创建学校、组织、城市或国家", "奠基创建"),
                new SynonymUsageNote("create", "侧重凭创意从无到有创造艺术品、机会或新事物", "创意生成"),
                new SynonymUsageNote("construct", "偏正式工程向，指按设计图纸系统建造桥梁、大厦或理论框架", "系统施工")
            ),
            new(
                "继续",
                "连续性与阻力情境",
                new SynonymUsageNote("continue", "最通用，可指不间断地继续，或暂停后再继续", "通用"),
                new SynonymUsageNote("persist", "侧重面对困难、反对或压力时「执意坚持、持续不退」", "顶压坚持"),
                new SynonymUsageNote("proceed", "偏正式，指完成当前一步后「按流程推进到下一阶段」", "推进下步"),
                new SynonymUsageNote("resume", "专指中断、暂停或休息之后「重新恢复继续」", "中断恢复")
            ),
            new(
                "收集 / 聚集",
                "收集目的与方式",
                new SynonymUsageNote("collect", "侧重有目的、有挑选地收集整理（如邮票、数据、费用）", "有挑选收集"),
                new SynonymUsageNote("gather", "泛指把分散的人或物「聚拢到一起」，也可指汇集信息", "聚拢汇合"),
                new SynonymUsageNote("accumulate", "强调随时间点滴「逐渐累积、越积越多」（如财富、经验、灰尘）", "随时间累积"),
                new SynonymUsageNote("assemble", "指把零件「装配」成整体，或按指令让人群「集合」", "装配/集合")
            ),
            new(
                "估计 / 评估",
                "评估依据与严谨度",
                new SynonymUsageNote("estimate", "侧重凭经验或粗略数据对数量、成本、时间作「大致估算」", "数值估算"),
                new SynonymUsageNote("assess", "偏正式，指系统考量风险、损失、能力或现状并作出判断", "系统考量"),
                new SynonymUsageNote("evaluate", "侧重按标准全面权衡「价值、质量或成效」", "价值评定"),
                new SynonymUsageNote("judge", "侧重综合观察后对是非、优劣作出结论性「评判」", "是非评判")
            ),
            new(
                "相信 / 信任",
                "信任深度与搭配",
                new SynonymUsageNote("believe", "侧重相信某句话或某件事属实（believe sb vs believe in sb）", "相信属实"),
                new SynonymUsageNote("trust", "侧重深层信赖某人的品格、能力或安全可靠性", "深层信赖"),
                new SynonymUsageNote("rely", "不及物动词，强调实际行动上「依赖、指望」（须配 rely on）", "依赖指望")
            ),
            new(
                "足够 / 充足",
                "充裕程度与语域",
                new SynonymUsageNote("enough", "最通用口语，指达到基本所需（修饰形容词时须后置）", "通用"),
                new SynonymUsageNote("sufficient", "偏正式书面，指在数量或条件上「足以满足」特定需求", "正式充足"),
                new SynonymUsageNote("adequate", "侧重「刚好达标、勉强够用」，隐含不一定很充裕", "刚好达标"),
                new SynonymUsageNote("abundant", "指数量「十分丰富、充沛有余」，常用于自然资源或证据", "充沛富足"),
                new SynonymUsageNote("plenty", "多作名词用于 plenty of，口语表达「大量、绰绰有余」", "口语大量")
            ),
            new(
                "尽管 / 虽然",
                "词性与语法结构",
                new SynonymUsageNote("although", "连词，后必须接完整主谓从句，不可与 but 连用", "连词+从句"),
                new SynonymUsageNote("though", "连词，用法同 although 但更口语，还可放句尾作副词表「不过」", "连词/句尾副词"),
                new SynonymUsageNote("despite", "介词，后只能接名词或动名词短语，不能直接接完整从句", "介词+短语")
            ),
            new(
                "因为 / 由于",
                "因果语气强弱",
                new SynonymUsageNote("because", "语气最强，引导对方未知的直接原因从句，可回答 why", "直接强因果"),
                new SynonymUsageNote("since", "偏正式，引导双方已知的「既然/鉴于」理由，常置于句首", "已知前提"),
                new SynonymUsageNote("as", "语气较弱，顺带交代显而易见的附带原因", "顺带弱因果")
            ),
            new(
                "原因 / 因素",
                "因果视角与搭配",
                new SynonymUsageNote("cause", "侧重直接引发结果（多为事故、疾病或问题）的「起因」（配 cause of）", "直接起因"),
                new SynonymUsageNote("reason", "侧重逻辑上解释行为或观点的「理由」（配 reason for）", "逻辑理由"),
                new SynonymUsageNote("factor", "指共同促成结果的多个「影响因素」之一", "构成因素")
            ),
            new(
                "开心 / 高兴",
                "喜悦强度与场景",
                new SynonymUsageNote("happy", "最通用，泛指内心幸福、满足或愉快", "通用"),
                new SynonymUsageNote("glad", "多作表语，常因具体好消息或乐意帮忙而「感到欣慰/高兴」", "表语欣慰"),
                new SynonymUsageNote("delighted", "语气更强且礼貌，指「非常欣喜、由衷高兴」", "欣喜愉悦"),
                new SynonymUsageNote("cheerful", "侧重外在表现出的「开朗、乐观、兴高采烈」", "外显开朗"),
                new SynonymUsageNote("joyful", "偏书面，形容节日、团聚等充满欢欣喜庆的氛围", "欢欣喜庆")
            ),
            new(
                "难过 / 沮丧",
                "情绪深度与持续时间",
                new SynonymUsageNote("sad", "最通用，泛指悲伤、难过或令人遗憾", "通用"),
                new SynonymUsageNote("upset", "偏口语，常因突如其来的变故或委屈而「心烦意乱、不开心」", "心烦委屈"),
                new SynonymUsageNote("depressed", "情绪较深且持续，指「消沉、抑郁、提不起精神」", "深层消沉"),
                new SynonymUsageNote("gloomy", "既可形容人「愁眉苦脸、悲观」，也常形容天气或前景「阴暗黯淡」", "阴沉悲观"),
                new SynonymUsageNote("sorrowful", "偏书面文学，形容深沉哀痛的悲伤", "深沉哀痛")
            ),
            new(
                "生气 / 愤怒",
                "怒气程度与语域",
                new SynonymUsageNote("angry", "最通用，泛指生气、发怒（angry with sb / about sth）", "通用"),
                new SynonymUsageNote("annoyed", "程度较轻，指因反复打扰或小麻烦而「烦躁、恼火」", "轻微恼火"),
                new SynonymUsageNote("irritated", "侧重被持续刺激后「不耐烦、焦躁发怒」", "焦躁不耐"),
                new SynonymUsageNote("mad", "美式口语常用表「很生气」（be mad at），英式则偏「疯狂的」", "口语生气"),
                new SynonymUsageNote("furious", "程度极强，指「暴怒、勃然大怒」", "极度暴怒")
            ),
            new(
                "聪明 / 智慧",
                "智能侧重维度",
                new SynonymUsageNote("smart", "美式常用，侧重反应机灵、精明能干，也指「智能设备」", "机灵精明"),
                new SynonymUsageNote("clever", "侧重头脑灵活、点子巧、学东西快（英式常用，有时略带小聪明）", "灵活机巧"),
                new SynonymUsageNote("intelligent", "偏正式，侧重高智商、逻辑理解与抽象分析能力强", "正式高智"),
                new SynonymUsageNote("bright", "常形容孩子或年轻人「聪颖敏锐、有悟性」", "聪颖敏锐"),
                new SynonymUsageNote("wise", "侧重经阅历沉淀的「明智、有远见、判断得当」", "阅历明智")
            ),
            new(
                "困难 / 复杂",
                "难度来源与语气",
                new SynonymUsageNote("hard", "最通用口语，既可指事情费劲难做，也指物体坚硬", "通用口语"),
                new SynonymUsageNote("difficult", "偏正式中性，侧重需要技巧、思考或努力才能完成", "中性正式"),
                new SynonymUsageNote("tough", "强调局面「棘手、严峻、不好应付」，需要坚韧面对", "棘手严峻"),
                new SynonymUsageNote("challenging", "带积极色彩，指「富有挑战性且能激发成长」", "积极挑战"),
                new SynonymUsageNote("complex", "侧重结构头绪繁多、关系交错的「复杂难解」", "结构复杂")
            ),
            new(
                "老 / 古老",
                "修饰对象与感情色彩",
                new SynonymUsageNote("old", "最通用，可修饰人、物或建筑的年龄与年代", "通用"),
                new SynonymUsageNote("ancient", "指历史极为久远的「古代的、远古的」（如古文明、古建筑）", "远古历史"),
                new SynonymUsageNote("elderly", "礼貌委婉，专用于形容「年长的、上了年纪的人」", "礼貌指人"),
                new SynonymUsageNote("aged", "偏书面或统计语境，指「高龄的」，或用于 aged 20 表具体年龄", "书面高龄"),
                new SynonymUsageNote("outdated", "专指观念、技术或款式「过时落伍的」", "过时落伍")
            ),
            new(
                "新 / 现代",
                "时间与新颖维度",
                new SynonymUsageNote("new", "最通用，指刚出现、刚买或首次接触的", "通用"),
                new SynonymUsageNote("fresh", "侧重「新鲜未变质、耳目一新或刚出炉的」", "新鲜清新"),
                new SynonymUsageNote("novel", "偏正式，强调创意或方法「前所未见、新颖奇特」", "新颖独特"),
                new SynonymUsageNote("modern", "侧重「现代化的、当代的」，与 ancient/traditional 相对", "现代当代"),
                new SynonymUsageNote("recent", "仅指时间上「不久前发生的、近期的」", "近期时间")
            ),
            new(
                "著名 / 知名",
                "褒贬色彩与声望来源",
                new SynonymUsageNote("famous", "最通用中性，指广为人知（be famous for / as）", "通用"),
                new SynonymUsageNote("renowned", "偏正式褒义，指因卓越成就或优良品质而「享有盛誉」", "正式盛誉"),
                new SynonymUsageNote("prominent", "侧重在某领域「地位显赫、举足轻重、突出醒目」", "显赫突出"),
                new SynonymUsageNote("notorious", "明显贬义，专指因丑闻或恶行而「臭名昭著、声名狼藉」", "贬义恶名")
            ),
            new(
                "真实 / 真正",
                "真实维度与对比对象",
                new SynonymUsageNote("true", "侧重判断、陈述或信息「符合事实、正确的」（反义 false）", "符合事实"),
                new SynonymUsageNote("real", "侧重客观「真实存在而非虚构或仿冒」（反义 unreal/fake）", "客观存在"),
                new SynonymUsageNote("genuine", "强调货真价实或情感「真诚发自内心」，非伪造做作", "真品/真诚"),
                new SynonymUsageNote("authentic", "偏正式，强调文物、文件或风味「经得起考证的正宗、原汁原味」", "正宗可考"),
                new SynonymUsageNote("actual", "仅作定语，强调「实际上的、确切的」，常与预计/名义对比", "实际确切")
            ),
            new(
                "假 / 伪造",
                "造假意图与对象",
                new SynonymUsageNote("false", "侧重信息、陈述「错误的、虚假的」，或假牙/假睫毛等附着物", "错误虚假"),
                new SynonymUsageNote("fake", "通用口语，指刻意模仿以假乱真的「假货、伪造品」", "刻意仿冒"),
                new SynonymUsageNote("artificial", "中性词，指「人造的、非天然的」（如人工智能、人造光源）", "人造非天然"),
                new SynonymUsageNote("counterfeit", "偏法律/金融，专指非法伪造货币、证件或名牌商品", "非法伪钞/假货")
            ),
            new(
                "安静 / 平静",
                "声音、动静与心境",
                new SynonymUsageNote("quiet", "侧重音量小、不喧闹（环境清静或性格文静）", "低噪不吵"),
                new SynonymUsageNote("silent", "程度更彻底，指「鸦雀无声、完全没有声音」或保持沉默", "完全无声"),
                new SynonymUsageNote("calm", "侧重情绪「镇定沉着」或海面/天气「风平浪静」", "镇定/无风浪"),
                new SynonymUsageNote("peaceful", "侧重氛围「宁静祥和、没有冲突纷争」", "祥和安宁"),
                new SynonymUsageNote("still", "侧重物理上的「静止不动」（keep still）", "静止不动")
            ),
            new(
                "使用 / 采用",
                "正式度与运用方向",
                new SynonymUsageNote("use", "最通用，适用一切具体工具与抽象手段", "通用"),
                new SynonymUsageNote("utilize", "偏正式书面，强调「有效、充分地利用」资源或条件", "充分利用"),
                new SynonymUsageNote("employ", "除「雇佣」外，正式语境中指「运用」特定方法、技术或策略", "正式运用"),
                new SynonymUsageNote("apply", "侧重把理论、规则或技术「实际应用」到具体场景（apply ... to）", "理论落地"),
                new SynonymUsageNote("adopt", "侧重「采纳、采用」新政策、方案或做法（也指收养）", "采纳方案")
            ),
            new(
                "展示 / 揭示",
                "展示目的与隐显程度",
                new SynonymUsageNote("show", "最通用，泛指给人看、展示或表明", "通用"),
                new SynonymUsageNote("display", "侧重把商品、画面或情感「陈列、清晰呈现」出来", "陈列呈现"),
                new SynonymUsageNote("demonstrate", "侧重通过实例、实验或操作「论证、示范说明」", "示范论证"),
                new SynonymUsageNote("reveal", "侧重把原本隐藏的秘密、真相或数据「揭露、显露」出来", "揭露真相"),
                new SynonymUsageNote("exhibit", "多用于博物馆/画廊「公开展览」，或正式表「表现出某种特征」", "公开展出")
            ),
            new(
                "隐藏 / 掩盖",
                "隐藏方式与意图",
                new SynonymUsageNote("hide", "最通用，指把人、物或情绪藏起来不让看见", "通用"),
                new SynonymUsageNote("conceal", "偏正式，强调刻意隐瞒真相、证据、武器或真实意图", "刻意隐瞒"),
                new SynonymUsageNote("disguise", "侧重通过「伪装、乔装」改变外表以瞒天过海", "伪装乔装"),
                new SynonymUsageNote("cover", "侧重在表面「覆盖、遮挡」，或掩盖错误", "表面覆盖"),
                new SynonymUsageNote("mask", "侧重戴上面具般「掩饰」真实情绪、气味或问题症状", "掩饰表象")
            ),
            new(
                "记住 / 回忆",
                "记忆方向与主语",
                new SynonymUsageNote("remember", "通用，既可指脑中一直记得，也可指想起要做某事", "通用"),
                new SynonymUsageNote("recall", "偏正式，强调主动从记忆深处「回想、回忆起」往事或细节", "主动回想"),
                new SynonymUsageNote("memorize", "专指通过反复背诵把知识「刻意背下来、熟记」", "刻意背诵"),
                new SynonymUsageNote("remind", "主语是提醒者或线索，意为「提醒某人想起」（remind sb of/to）", "触发提醒")
            ),
            new(
                "忘记 / 忽视",
                "有意无意与责任感",
                new SynonymUsageNote("forget", "纯粹因记忆遗失而「忘记」，通常无主观故意", "记忆遗忘"),
                new SynonymUsageNote("overlook", "指因粗心大意或站位限制「看漏了、未注意到」细节", "无意漏看"),
                new SynonymUsageNote("neglect", "带有失职感，指对职责、照顾或维护「疏于照料、玩忽」", "疏于履职"),
                new SynonymUsageNote("ignore", "强调明知存在却「故意不理睬、视而不见」", "刻意无视"),
                new SynonymUsageNote("omit", "偏正式，指在清单、文章或步骤中「漏掉或刻意删省」某项", "删省遗漏")
            ),
            new(
                "回答 / 回应",
                "回应形式与及物性",
                new SynonymUsageNote("answer", "最通用及物动词，指回答问题、接电话或应门", "通用及物"),
                new SynonymUsageNote("reply", "多作不及物动词（reply to），偏重书面或正式「答复」信件/提问", "不及物答复"),
                new SynonymUsageNote("respond", "不及物动词（respond to），指对提问、请求、刺激或号召作出「积极回应」", "回应刺激"),
                new SynonymUsageNote("react", "不及物动词（react to），侧重对事件、药物或情况产生的「本能/情绪反应」", "产生反应")
            ),
            new(
                "选择 / 挑选",
                "谨慎程度与场合",
                new SynonymUsageNote("choose", "最通用，泛指按个人意愿从多个选项中决定其一", "通用"),
                new SynonymUsageNote("select", "偏正式，强调按标准「精心筛选、甄选」优质对象", "精心甄选"),
                new SynonymUsageNote("pick", "偏口语轻松，指随手「挑出、选中」（常配 pick out）", "口语挑选"),
                new SynonymUsageNote("opt", "不及物动词（opt for / to do），偏正式新闻语境，指权衡后「择取」", "权衡择取"),
                new SynonymUsageNote("elect", "专指通过公开投票「选举」代表或领导人", "投票选举")
            ),
            new(
                "保护 / 防守",
                "防护方式与威胁类型",
                new SynonymUsageNote("protect", "最通用，指保护人、环境或权益免受伤害（protect ... from）", "通用防护"),
                new SynonymUsageNote("defend", "侧重在遭受攻击、批评或指控时主动「防卫、辩护」", "反击防卫"),
                new SynonymUsageNote("guard", "侧重派人或设岗「看守、警戒」以防入侵或逃脱", "警戒看守"),
                new SynonymUsageNote("shield", "像盾牌一样「遮挡、庇护」使其免受直接冲击或暴露", "遮挡庇护"),
                new SynonymUsageNote("shelter", "侧重提供遮风挡雨的「避难所、庇护处」", "提供庇护所")
            ),
            new(
                "破坏 / 毁坏",
                "破坏程度与可修复性",
                new SynonymUsageNote("destroy", "程度最彻底，指完全毁灭至无法修复或复原", "彻底毁灭"),
                new SynonymUsageNote("damage", "程度较轻，指造成局部「损坏、受损」，通常仍可修理", "局部可修"),
                new SynonymUsageNote("ruin", "侧重毁掉事物的「价值、美感、前途或心情」（如毁掉假期/声誉）", "毁掉价值"),
                new SynonymUsageNote("demolish", "专指有计划地「拆除」建筑物，或彻底驳倒论点", "拆除建筑"),
                new SynonymUsageNote("wreck", "常指交通工具「撞毁、失事」或把计划彻底搞砸", "撞毁搞砸")
            ),
            new(
                "修理 / 修复",
                "修复对象与恢复程度",
                new SynonymUsageNote("repair", "通用正式，指修理损坏的机器、道路、建筑或关系", "通用正式"),
                new SynonymUsageNote("fix", "口语最常用，泛指「修好、搞定」故障或问题", "口语修好"),
                new SynonymUsageNote("mend", "常用于修补衣物、鞋袜、破洞或弥合人际裂痕", "修补缝补"),
                new SynonymUsageNote("restore", "强调把古迹、画作、健康或秩序「复原到原本的完好状态」", "复原如初")
            ),
            new(
                "思考 / 考虑",
                "思考深度与方向",
                new SynonymUsageNote("think", "最通用，泛指思考、认为或琢磨", "通用"),
                new SynonymUsageNote("consider", "侧重做决定前认真「权衡、考虑」利弊与备选方案", "权衡考虑"),
                new SynonymUsageNote("reflect", "侧重静下心来「回顾反思」过往经历或深层含义（reflect on）", "回顾反思"),
                new SynonymUsageNote("ponder", "偏书面，指对复杂问题长时间反复「沉思、思索」", "反复沉思"),
                new SynonymUsageNote("contemplate", "指认真「深思熟虑」未来打算，或静静凝视思考", "深思熟虑")
            ),
            new(
                "知道 / 理解",
                "认知深度与顿悟过程",
                new SynonymUsageNote("know", "泛指知晓事实、认识某人或掌握某项技能", "知晓认识"),
                new SynonymUsageNote("understand", "最通用，指懂得话语意思、原理或体谅他人感受", "通用理解"),
                new SynonymUsageNote("comprehend", "偏正式，强调对复杂概念、文章或局势的「全面深入领会」", "深入领会"),
                new SynonymUsageNote("grasp", "形象表达「牢牢抓住要点、领悟核心」（也可指物理抓紧）", "抓住要点"),
                new SynonymUsageNote("realize", "侧重从不知道到突然「意识到、恍然明白」（也指实现目标）", "突然意识")
            ),
            new(
                "工作 / 职业",
                "可数性与职业层次",
                new SynonymUsageNote("work", "不可数名词，泛指一切体力或脑力「劳动、工作任务」", "不可数泛指"),
                new SynonymUsageNote("job", "可数名词，指具体的一份「受雇岗位、差事」", "具体岗位"),
                new SynonymUsageNote("career", "指需要长期投入与晋升的「终身事业、职业生涯」", "长期事业"),
                new SynonymUsageNote("profession", "指需要专业学历、执照或高门槛训练的「专业职业」（如医生/律师）", "专业门槛"),
                new SynonymUsageNote("occupation", "偏正式表格用语，泛指填表时的「职业、行业」", "表格正式")
            ),
            new(
                "价格 / 费用",
                "收费主体与场景",
                new SynonymUsageNote("price", "商品标出的「售价、价格」", "商品售价"),
                new SynonymUsageNote("cost", "完成某事或买下某物所需付出的「成本、开销、代价」", "成本代价"),
                new SynonymUsageNote("fee", "支付给专业机构或服务的「手续费、学费、律师费、门票费」", "专业服务费"),
                new SynonymUsageNote("fare", "专指乘坐公交、地铁、出租车、飞机等交通工具的「车船票价」", "交通票价"),
                new SynonymUsageNote("charge", "服务方按标准收取的「收费、服务费」（如 delivery charge）", "服务收费"),
                new SynonymUsageNote("expense", "侧重日常、差旅或经营中花出去的「开支、经费」", "开销经费")
            ),
            new(
                "方法 / 方式",
                "系统性与语域",
                new SynonymUsageNote("way", "最通用口语，泛指做事的途径或方式", "通用"),
                new SynonymUsageNote("method", "侧重有条理、按步骤的「系统方法」（如教学法、实验法）", "系统步骤"),
                new SynonymUsageNote("approach", "侧重切入问题时的「思路、切入点、处理角度」（常配 approach to）", "思路角度"),
                new SynonymUsageNote("means", "单复数同形，侧重达成目标所借助的「工具或手段」（by means of）", "工具手段"),
                new SynonymUsageNote("manner", "侧重人行事说话时的「举止方式、风格态度」", "举止风格")
            ),
            new(
                "问题 / 难题",
                "争议性与棘手程度",
                new SynonymUsageNote("problem", "通用，指需要解决的实际困难、故障或考题", "待解困难"),
                new SynonymUsageNote("issue", "偏正式，指引发社会讨论或各方争议的「重要议题」", "争议议题"),
                new SynonymUsageNote("trouble", "偏口语，指令人头疼的「麻烦、困扰、故障」", "麻烦困扰"),
                new SynonymUsageNote("difficulty", "侧重做事过程中遇到的具体「难处、阻碍」", "具体阻碍"),
                new SynonymUsageNote("dilemma", "专指左右为难、无论怎么选都有代价的「两难困境」", "两难困境")
            ),
            new(
                "机会 / 场合",
                "偶然性与时机感",
                new SynonymUsageNote("chance", "侧重带偶然性的「碰巧机会、可能性」（by chance）", "偶然概率"),
                new SynonymUsageNote("opportunity", "偏正式，指值得抓住的「有利时机、良机」", "有利良机"),
                new SynonymUsageNote("occasion", "指特定「时刻、社交场合或重大庆典」", "特定场合")
            ),
            new(
                "法律 / 规则",
                "约束力与制定主体",
                new SynonymUsageNote("law", "国家层面具强制力的「法律体系或法规」", "国家法律"),
                new SynonymUsageNote("rule", "通用，指比赛、学校、团体或习惯上的「规则、规定」", "通用规则"),
                new SynonymUsageNote("regulation", "多用复数，指行政部门制定的具体「规章制度、管理条例」", "管理条例"),
                new SynonymUsageNote("statute", "偏法律专业，指立法机关正式颁布的「成文法、法令」", "成文法令"),
                new SynonymUsageNote("policy", "指政府、公司或机构确立的「方针、政策、保险单」", "方针政策")
            ),
            new(
                "错误 / 缺陷",
                "责任归属与严重程度",
                new SynonymUsageNote("mistake", "最通用，指因粗心或判断失误犯下的日常「错误」", "日常失误"),
                new SynonymUsageNote("error", "偏正式/技术，常用于计算、测量、程序或书面「误差、错误」", "正式/技术误差"),
                new SynonymUsageNote("fault", "侧重「过错、责任归属」（It's my fault）或机械故障", "责任过错"),
                new SynonymUsageNote("flaw", "指物体、性格或论证逻辑中的「瑕疵、先天缺陷」", "内在缺陷"),
                new SynonymUsageNote("blunder", "指因愚蠢或严重疏忽犯下的「重大失策、低级大错」", "严重大错")
            ),
            new(
                "旅行 / 旅程",
                "路程方式与词性",
                new SynonymUsageNote("trip", "偏短途、有明确目的的「出行、出差、短途旅行」（含往返）", "短途往返"),
                new SynonymUsageNote("journey", "侧重从甲地到乙地的「长途行程、陆上旅途过程」", "长途过程"),
                new SynonymUsageNote("tour", "侧重按路线走访多处景点的「观光游览、巡回」", "多点观光"),
                new SynonymUsageNote("voyage", "专指长距离的「海上航行」或太空航行", "航海/航天"),
                new SynonymUsageNote("travel", "常用作不可数名词或动词，泛指「旅行活动本身」", "泛指旅行")
            ),
            new(
                "伤害 / 受伤",
                "伤害对象与语境",
                new SynonymUsageNote("hurt", "最通用，既可指身体疼痛受伤，也常指「伤害感情」", "身心通用"),
                new SynonymUsageNote("injure", "多指意外事故、运动中造成的「身体创伤」或损害声誉", "意外外伤"),
                new SynonymUsageNote("wound", "特指刀、枪等武器造成的「开放性伤口」，多用于战争或暴力", "武器伤口"),
                new SynonymUsageNote("harm", "侧重对健康、环境、利益或关系造成「长远损害、危害」", "长远危害")
            ),
            new(
                "治疗 / 治愈",
                "过程 vs 结果",
                new SynonymUsageNote("treat", "强调医生给病人看病用药的「治疗过程」，不保证一定治好", "治疗过程"),
                new SynonymUsageNote("cure", "强调彻底「治愈、根治」疾病或根除坏习惯（看重结果）", "彻底治愈"),
                new SynonymUsageNote("heal", "常指伤口、骨折「愈合」或心理创伤逐渐「抚平复原」", "伤口愈合"),
                new SynonymUsageNote("remedy", "偏正式，多指「补救、纠正」错误、缺陷或社会问题（也可指疗法）", "补救纠正")
            ),
            new(
                "参加 / 加入",
                "参与方式与搭配",
                new SynonymUsageNote("join", "指加入组织、队伍、俱乐部或与人同行（直接接宾语）", "加入组织"),
                new SynonymUsageNote("participate", "偏正式不及物（participate in），强调「积极参与」活动并互动", "积极参与"),
                new SynonymUsageNote("attend", "偏正式及物，侧重「出席」会议、课程、婚礼或典礼", "出席到场"),
                new SynonymUsageNote("enroll", "侧重「登记注册、报名入学」课程或项目（enroll in）", "注册报名")
            ),
            new(
                "离开 / 撤离",
                "离开场景与正式度",
                new SynonymUsageNote("leave", "最通用，泛指离开某地或出发去某处（leave for）", "通用"),
                new SynonymUsageNote("depart", "偏正式/交通公告用语，指航班、列车「启程、发车」", "正式启程"),
                new SynonymUsageNote("exit", "指从门、通道或程序中「走出、退出」", "走出通道"),
                new SynonymUsageNote("withdraw", "指「撤退、退出」比赛/承诺，或从银行「取款」", "撤回退出"),
                new SynonymUsageNote("evacuate", "专指因火灾、地震等危险而有组织地「紧急疏散、撤离」", "紧急疏散")
            ),
            new(
                "结果 / 后果",
                "中性 vs 负向",
                new SynonymUsageNote("result", "最通用中性，指行动、实验或比赛产生的直接「结果」", "通用中性"),
                new SynonymUsageNote("consequence", "偏正式，常带负面色彩，指行为引发的「严重后果、代价」", "常偏负面"),
                new SynonymUsageNote("outcome", "侧重谈判、选举、治疗或长期努力的「最终结局」", "最终结局"),
                new SynonymUsageNote("effect", "强调原因直接带来的「效果、效应、影响」", "因果效应")
            ),
            new(
                "习惯 / 传统",
                "个人 vs 社会层面",
                new SynonymUsageNote("habit", "专指个人长期养成的日常「个人习惯」", "个人习惯"),
                new SynonymUsageNote("custom", "指某一地区、民族或社会共同遵循的「风俗、习俗」", "社会风俗"),
                new SynonymUsageNote("tradition", "指代代相传、具文化与历史沉淀的「传统」", "历史传承"),
                new SynonymUsageNote("practice", "指行业、机构或社会长期通行的「惯例、常规做法」", "通行惯例"),
                new SynonymUsageNote("routine", "指每天或每周按部就班重复的「日常作息、固定流程」", "日常流程")
            ),
            new(
                "国家 / 民族",
                "政治、文化与地理视角",
                new SynonymUsageNote("country", "通用，侧重包含领土与人民的地理/主权「国家」", "领土国家"),
                new SynonymUsageNote("nation", "侧重共同历史、文化与身份认同的「民族、国民整体」", "民族共同体"),
                new SynonymUsageNote("state", "侧重政府机器、主权政体或联邦内的「州、邦」", "政体/州邦"),
                new SynonymUsageNote("land", "带情感或文学色彩，指「国土、故土、大地」", "文学故土")
            ),
            new(
                "房屋 / 住处",
                "实体建筑 vs 情感归属",
                new SynonymUsageNote("house", "专指物理建筑实体「房子、独栋住宅」", "建筑实体"),
                new SynonymUsageNote("home", "强调情感归属与家人团聚的「家、家园」", "情感归属"),
                new SynonymUsageNote("residence", "偏正式/官方用语，指登记的「住所、官邸」", "正式住所"),
                new SynonymUsageNote("apartment", "指楼房中的一套「公寓单元」（英式常用 flat）", "单元公寓")
            )
        ];

        /// <summary>
        /// Maps each word to every group that lists it. It runs once, from the Lookup initializer.
        /// A null Word on any note would make the dictionary throw, and that would surface as a
        /// TypeInitializationException.
        /// </summary>
        private static Dictionary<string, List<SynonymUsageGroup>> BuildLookup()
        {
            // Keys compare with OrdinalIgnoreCase, so "Hill", "HILL" and "hill" all hit one entry.
            // The public methods trim their input but do no other normalisation.
            var map = new Dictionary<string, List<SynonymUsageGroup>>(StringComparer.OrdinalIgnoreCase);
            // The outer foreach has no braces, so its whole body is the inner foreach. Every note
            // of every group is visited exactly once, first in array order and then in member
            // order. That visiting order is what fixes the order of each word's group list. For
            // "state", the speaking group is reached first and the nation group later, so index 0
            // of its list is the speaking group. GetSiblings and FindPair both depend on that
            // order.
            foreach (var group in Groups)
            foreach (var note in group.Members)
            {
                // Because the comparer ignores case, a later note spelled "State" would land on
                // the entry first created for "state". The dictionary keeps the key spelling it
                // was first given, so the stored key always reflects the earliest occurrence in
                // Groups. Words are used exactly as written in the notes, with no trimming here. A
                // note whose Word had surrounding spaces would therefore need those same spaces to
                // match, because the public methods strip them from the query.
                if (!map.TryGetValue(note.Word, out var groups))
                {
                    // The collection expression takes its type from the out variable, so it
                    // creates a fresh, empty List of groups for this word. A list is created only
                    // when a note for the word is about to be added. No entry in the map can
                    // therefore hold an empty list, and a successful TryGetValue in the public
                    // methods always yields at least one group to loop over.
                    groups = [];
                    // The list goes into the map before the add below. That way the first group
                    // seen for a word is recorded through the same list object that later groups
                    // append to.
                    map[note.Word] = groups;
                }

                // A word that appears in several groups collects every one of them, in Groups
                // order. For example, "state" sits in both the speaking group and the nation
                // group, so its list holds two groups. If a word were listed twice inside one
                // group, that group would be added to its list twice.
                groups.Add(group);
            }

            // The map now holds one entry per distinct word, with case ignored. Each entry's list
            // has one element per occurrence of that word across all groups. It is returned as its
            // concrete mutable type and stored only in the private Lookup field. That keeps it and
            // its lists out of reach of any caller. Lookup cost in the public methods is a single
            // hash probe on the trimmed query, however many groups there are.
            return map;
        }

        /// <summary>
        /// Static field initializers run in textual order, so this field must stay below Groups. If
        /// it were declared above, BuildLookup would iterate a null array, and the class would fail
        /// on first use with a TypeInitializationException. After this runs, nothing shown writes
        /// to the map or to its lists again. All later access is reads.
        /// </summary>
        private static readonly Dictionary<string, List<SynonymUsageGroup>> Lookup = BuildLookup();

        /// <summary>同组兄弟词（不含自身）。</summary>
        public static IReadOnlyList<string> GetSiblings(string word)
        {
            // Null, blank or unknown input returns an empty list, never null. Surrounding
            // whitespace is trimmed before lookup, so " hill " finds "hill".
            if (string.IsNullOrWhiteSpace(word) || !Lookup.TryGetValue(word.Trim(), out var groups))
                return [];

            // A new list is built on each call. Callers holding the result cannot reach or change
            // the lists stored in Lookup.
            var result = new List<string>();
            // Seeding the set with the trimmed query keeps the queried word out of the result
            // under any casing. The same set also drops a word that two of the query's groups
            // share, so each sibling is listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { word.Trim() };
            // Looping over the word's groups and then over each group's members gathers the union
            // of all its group mates. The query's own note is skipped because its word is already
            // in seen, so seen.Add returns false. Example: "hill" appears only in the mountain
            // group, so the result is mountain, peak, summit, ridge, mount, range, with hill
            // dropped from between mountain and peak. Words are returned in the bank's spelling,
            // not the caller's casing.
            foreach (var group in groups)
            foreach (var note in group.Members)
            {
                // Results follow group order in Groups, then member order within each group. For
                // "state" the result is: say, speak, talk, tell, express, country, nation, land.
                if (seen.Add(note.Word))
                    result.Add(note.Word);
            }

            // The list is handed back through IReadOnlyList, and its length is the number of
            // distinct words across the query's groups, minus the query itself. An empty result
            // means blank input, an unknown word, or groups whose only member is the word itself.
            // Callers cannot tell these cases apart from the return value alone.
            return result;
        }

        /// <summary>
        /// Returns the first group, in Groups order, that holds both words, together with the note
        /// for each word. Matching on both words is trimmed and case-insensitive. It returns null
        /// when either word is blank, when the target is not in the bank, or when no group of the
        /// target also holds the candidate.
        /// </summary>
        public static (SynonymUsageGroup Group, SynonymUsageNote Target, SynonymUsageNote Candidate)? FindPair(
            string targetWord,
            string candidateWord)
        {
            // Blank or null arguments return here. This is why the Trim calls below never run on
            // null.
            if (string.IsNullOrWhiteSpace(targetWord) || string.IsNullOrWhiteSpace(candidateWord))
                return null;

            // Only groups containing the target are searched. A candidate that exists elsewhere in
            // the bank but never shares a group with the target gives null.
            if (!Lookup.TryGetValue(targetWord.Trim(), out var groups))
                return null;

            // When the two words share more than one group, the earliest group in Groups wins.
            // Reordering the array changes which usage notes a caller sees.
            foreach (var group in groups)
            {
                // The candidate is looked up first, so groups that lack it are skipped before the
                // target's note is searched for.
                var candidate = group.Members.FirstOrDefault(m =>
                    m.Word.Equals(candidateWord.Trim(), StringComparison.OrdinalIgnoreCase));
                // A null result means this group lacks the candidate, so the loop moves on to the
                // target's next group. Trace for FindPair("state", "nation"): the first group in
                // state's list is the speaking group, which has no "nation" note, so it is
                // skipped. The second is the nation group, where "nation" is found and the search
                // continues to the target note. The returned group is therefore the nation group,
                // with the notes for state and nation taken from it.
                if (candidate is null)
                    continue;
                // The returned notes carry the bank's own spelling of each word, not the caller's
                // casing or spacing. Display code should read Word from the notes rather than echo
                // the input.
                var target = group.Members.FirstOrDefault(m =>
                    m.Word.Equals(targetWord.Trim(), StringComparison.OrdinalIgnoreCase));
                // This group was reached through the target's own index entry, and that entry
                // matched under the same case-insensitive comparison. So with the words shown, a
                // matching note is present, and Target in the returned tuple is not null.
                // FirstOrDefault returns the earliest matching member. If a group listed the same
                // word twice, the first of those notes is the one returned for both target and
                // candidate lookups.
                if (target is null)
                    continue;
                // If the candidate equals the target (ignoring case and surrounding spaces), Target
                // and Candidate are the same note.
                return (group, target, candidate);
            }

            // Null here means the target is in the bank, but none of its groups contains the
            // candidate. Example: FindPair("hill", "nation") finds hill's only group, which is the
            // mountain group. "nation" is not among its members, so the loop ends and null is
            // returned, even though "nation" has an entry of its own. The result is a nullable
            // tuple, so callers check HasValue before reading Group, Target or Candidate.
            return null;
        }
    }
}
