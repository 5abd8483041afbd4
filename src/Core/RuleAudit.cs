/*
 * Keeps an in-memory ledger of game-rule values, each tagged with where its number came from, and
 * renders the ledger as a text report. Build assembles every RuleEntry, turning the current
 * MatchRules fields into display strings. Entries stores that list in _entries on first use, so
 * later reads share one list. CountOf scans the cached list by RuleSource, and
 * HasBlockingConflict, PendingCount and the summary line in Dump all rest on that scan. Dump walks
 * the same list in insertion order, so the order of the Add calls in Build is the order of the
 * report.
 */
using System.Collections.Generic;
using System.Text;

namespace DorraVel.Core
{
    /// <summary>
    /// 规则审计清单：把每条数值的真实来源登记在册，并能打印成表。
    ///
    /// 用户硬指令（工程约束）：
    ///     wiki 有数值就照抄；没有就写「待确认」，禁止编一个数字上去。
    ///     凡是「暂时没有出处」的数字，统一在这里以 Pending 登记，
    ///     而不是散落在代码注释里 —— 否则改一处就忘改另一处。
    ///
    /// 用法：调用 Dump() 即可得到整张清单。
    /// </summary>
    public static class RuleAudit
    {
        /// <summary>
        /// Null until Entries is first read; from then on it holds the one list Build produced.
        /// Nothing else assigns it, so the ledger is never rebuilt or cleared while the process
        /// runs.
        /// </summary>
        static List<RuleEntry> _entries;

        /// <summary>
        /// Read-only view over the cached list. Reading it triggers Build on first use, just as
        /// CountOf and Dump do, so callers need no setup call beforehand.
        /// </summary>
        public static IReadOnlyList<RuleEntry> All => Entries;

        /// <summary>
        /// Lazy initialisation through the null-coalescing operator. When _entries is null, Build
        /// runs and its result is both stored and returned; otherwise the stored list is returned
        /// unchanged. Value strings are formatted inside Build, so they show the MatchRules values
        /// as they were at this first access, not at the moment Dump is later called.
        /// </summary>
        static List<RuleEntry> Entries => _entries ?? (_entries = Build());

        /// <summary>
        /// Counts the entries whose Source equals s with one full linear pass, so every call costs
        /// a scan of the whole list and Dump makes four of them. A source that no entry uses yields
        /// 0. Nothing checks Id uniqueness, so an entry added twice would be counted twice.
        /// </summary>
        public static int CountOf(RuleSource s)
        {
            int c = 0;
            var all = Entries;
            for (int i = 0; i < all.Count; i++) if (all[i].Source == s) c++;
            return c;
        }

        // 只有真正「会改判」的 Conflict 才挂起对局；Pending（未实现）不挂起。
        public static bool HasBlockingConflict => CountOf(RuleSource.Conflict) > 0;
        /// <summary>
        /// Recomputed on every read, like HasBlockingConflict above. In the list Build returns,
        /// exactly one entry (scout.conflict) uses RuleSource.Conflict, so HasBlockingConflict
        /// stays true until that entry's source changes. Pending entries never affect it, however
        /// many there are.
        /// </summary>
        public static int  PendingCount        => CountOf(RuleSource.Pending);

        /// <summary>整张表打印成文本</summary>
        public static string Dump()
        {
            // Report layout: a header rule, one summary line with per-source counts, a blank line,
            // one block per entry, and a closing rule. AppendLine ends each line with the platform
            // newline.
            var sb = new StringBuilder();
            sb.AppendLine("=== 规则审计报告 =========================================");
            // Four separate CountOf scans, one label for each of the four RuleSource values used
            // in Build: Wiki, UserSpec, Pending and Conflict. Their sum is the entry count only as
            // long as no other RuleSource value appears in the list.
            sb.AppendLine($"WIKI={CountOf(RuleSource.Wiki)}  USER={CountOf(RuleSource.UserSpec)}  " +
                          $"待确认={CountOf(RuleSource.Pending)}  冲突={CountOf(RuleSource.Conflict)}");
            sb.AppendLine();
            // The list is fetched once, so the loop reads the same cached instance that the counts
            // above were taken from.
            var all = Entries;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                // First line of each block: Tag in brackets, then Id, Name and Value. Value is
                // already a finished string from Build, so no number formatting happens at this
                // point.
                sb.AppendLine($"[{e.Tag}] {e.Id} · {e.Name} = {e.Value}");
                // An entry whose Origin or Note is null or empty prints no line for that field, so
                // an entry built without a note shows only its first line and, at most, its origin
                // line. The two lines share the same indent.
                if (!string.IsNullOrEmpty(e.Origin)) sb.AppendLine($"        出处：{e.Origin}");
                if (!string.IsNullOrEmpty(e.Note))   sb.AppendLine($"        备注：{e.Note}");
            }
            sb.AppendLine("==========================================================");
            // Returns the whole report as one string. Nothing is written to a log or a file here;
            // printing it is left to the caller.
            return sb.ToString();
        }

        // ------------------------------------------------------------------ 清单

        static List<RuleEntry> Build()
        {
            // Entries are appended section by section: factions and victory, lobby, scoring,
            // phases, character stats, movement, map and elevator, rooms and doors, tables,
            // healing, holes and nest, cheese, rift, rocket and grab, self-rescue, experience,
            // scouting, items and buffs, art and UI. That sequence is also the Dump order. The
            // method only reads MatchRules fields and builds strings. Values written as literal
            // text stay fixed whatever the game's constants are.
            var l = new List<RuleEntry>();

            // ---------------- 阵营与胜负（fixtures/猫 / modes/经典奶酪赛）
            l.Add(new RuleEntry("faction.setup", "对局编制", "1 猫 vs 4 鼠",
                RuleSource.Wiki, "modes/经典奶酪赛：「赛制：1v4」", "与用户设计稿一致"));
            // According to these two value texts, two escapes and three eliminations together
            // would need five rats. With the four rats of faction.setup, at most one of the two
            // conditions can be met in a match.
            l.Add(new RuleEntry("win.rat", "鼠方胜利条件", "逃走 ≥ 2 只老鼠",
                RuleSource.Wiki, "mechanics/character：「游戏目标为：推入奶酪、砸开墙缝、逃走至少两只老鼠」"));
            l.Add(new RuleEntry("win.cat", "猫方胜利条件", "淘汰 ≥ 3 只老鼠",
                RuleSource.Wiki, "mechanics/character：「游戏目标为：淘汰至少三只老鼠」"));
            // Pending here means the rule is still unresolved; it is counted in PendingCount but
            // does not set HasBlockingConflict.
            l.Add(new RuleEntry("win.timeout", "超时判定", "未实现（超时仅标记 Undecided）",
                RuleSource.Pending,
                "modes/经典奶酪赛 正文为「待补充」",
                "用户要求「按 wiki 原版执行」，但 wiki 无原文 → 状态机不做任何臆造判定，超时直接标记待确认"));
            // The value is MatchRules.MatchTimeoutTotal with an s suffix, formatted in the current
            // culture. A value of 600, for example, prints as 600s.
            l.Add(new RuleEntry("match.timeout", "整局时长上限", $"{MatchRules.MatchTimeoutTotal}s",
                RuleSource.Pending, "wiki 无整局时长原文", "占位值：仅作为「无结论即挂起」的安全阀，不参与胜负比较"));

            // ---------------- 开局 / 大厅（LobbyHost）
            //
            // wiki 列表**没见到大厅就绪语义**（匹配/房间/锁定/取消匹配，但无
            // 「满员自动开始」相关原文）：
            //   · 用户要求「所有老鼠按加载，猫也按加了再正式开始」→ 必须等所有**真人**准备
            //   · 机器人是 AI 注入的兜底，它们不是「用户」，不参与就绪判定
            //   · 这一条标为 Pending，等用户确认后再改判据（例如：改成房主手动开始 / 满员即开）
            l.Add(new RuleEntry("lobby.start.gate", "大厅开局条件",
                "所有在场真人都按「准备」后开局", RuleSource.Pending,
                "wiki 未见相关规则（经典模式的大厅流程未核对到原文）",
                "实现决定：空席位由机器人补位、不等它们准备；RequiredPlayers 仍先决「至少几个真人」。" +
                "待用户确认是否要「房主手动开始」或「满员自动开」"));

            // ---------------- 积分（积分表与称号.md）
            const string scoreNote = "个人积分，四个鼠各算各的；与 wiki 的 Exp（经验/等级）是两套，互不换算。";
            // Every score entry reuses scoreNote, either alone or with more text appended
            // directly. No separator is inserted, so an appended sentence starts right after the
            // note's final full stop.
            l.Add(new RuleEntry("score.rat.pickup", "鼠·搬起奶酪", "+5",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.rat.push", "鼠·推奶酪", "+3 / 秒（每人各一份）",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote + "用户 2026-10-26 确认：多只鼠同时推同一块奶酪时，每人各得一份。"));
            l.Add(new RuleEntry("score.rat.bound", "鼠·被绑上火箭", "-3",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.rat.hammer", "鼠·砸晕猫", "+10",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.rat.rescue", "鼠·救人", "+20",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.rat.rift", "鼠·对墙缝造成伤害", "+5（每次）",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表",
                scoreNote + "「每次」= 每次伤害结算（果盘 / 投掷物各算一次），不是每次把墙缝打爆。"));
            l.Add(new RuleEntry("score.rat.escape", "鼠·逃离成功", "+100",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.rat.launched", "鼠·被放飞", "0（不给分）",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表",
                scoreNote + "明确写 0 而不是不写：结算面板要能看出「被放飞是 0 分」，而不是「这条没实现」。"));

            // Cat-side score entries follow the same pattern as the rat ones: literal point text,
            // UserSpec source, and the shared scoreNote as Note.
            l.Add(new RuleEntry("score.cat.down", "猫·击倒老鼠", "+5",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.cat.bind", "猫·绑火箭", "+10",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.cat.grab", "猫·抓住老鼠", "+8",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.cat.launch", "猫·放飞老鼠", "+30",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.cat.stunned", "猫·被砸晕", "-10",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));

            // These two entries apply to both sides. The appended note on score.struggle makes
            // that one entry cover both kinds of successful struggle.
            l.Add(new RuleEntry("score.item.pickup", "双方·捡起道具", "+1",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表", scoreNote));
            l.Add(new RuleEntry("score.struggle", "双方·挣扎成功一次", "+3",
                RuleSource.UserSpec, "用户指令（2026-10-26）：积分表",
                scoreNote + "用户 2026-10-26 确认：火箭上挣扎成功与挣脱猫爪**两种都算**这一条。"));

            // ---------------- 阶段时序（用户设计稿）
            l.Add(new RuleEntry("phase.order", "阶段时序", "侦查 → 奶酪运送 → 墙缝 → 决斗时刻",
                RuleSource.UserSpec, "用户设计稿（对局完整流程）",
                "wiki 无阶段时序原文；「决斗时刻」在 wiki 中不存在（/goto/决斗时刻/ → 404）"));
            // Phase durations are Pending placeholders. Each value is the MatchRules field
            // followed by s, read once when Build runs.
            l.Add(new RuleEntry("phase.scout.time", "侦查阶段时长", $"{MatchRules.ScoutDuration}s",
                RuleSource.Pending, "wiki 仅提及「侦查期改版」，无时长原文", "占位值，待确认"));
            l.Add(new RuleEntry("phase.transport.time", "奶酪运送阶段时长", $"{MatchRules.TransportDuration}s",
                RuleSource.Pending, "modes/经典奶酪赛 正文为「待补充」", "占位值，待确认"));
            l.Add(new RuleEntry("phase.rift.time", "墙缝阶段时长", $"{MatchRules.RiftDuration}s",
                RuleSource.Pending, "modes/经典奶酪赛 正文为「待补充」", "占位值，待确认"));
            // Unlike the other phase entries, the value text here mixes a fixed phrase with the
            // interpolated DuelDuration, so only the number changes when the constant changes.
            l.Add(new RuleEntry("phase.duel", "决斗时刻（阶段闸门 + 时长）", $"已建模，规则待补；闸门时长占位 {MatchRules.DuelDuration}s",
                RuleSource.Pending,
                "wiki 无此阶段（/goto/决斗时刻/ → 404）",
                "只在状态机中保留阶段闸门，不附加任何自定义效果；时长 MatchRules.DuelDuration 为占位值"));

            // ---------------- 角色属性（mechanics/character + 附录）
            l.Add(new RuleEntry("rat.hp", "鼠方 Hp 上限（基础）", $"{MatchRules.RatMaxHp}",
                RuleSource.Wiki, "mechanics/character 附3：「正常鼠角色的基础 Hp 上限为 99」", "具体角色可在配置中覆盖"));
            // Only the rat base Hp is sourced as Wiki. The cat base value is Pending, even though
            // both are printed straight from MatchRules.
            l.Add(new RuleEntry("cat.hp", "猫方 Hp 上限（基础）", $"{MatchRules.CatMaxHp}",
                RuleSource.Pending, "wiki：「普遍拥有更高的 Hp 上限」，未给基础值", "占位值，待按具体猫角色确认"));
            l.Add(new RuleEntry("cat.claw.damage", "爪刀基础伤害（wiki 基准）", $"{MatchRules.ClawDamage}",
                RuleSource.Wiki, "mechanics/character 附1：「基础伤害为 50」",
                "仅作为参照值与关闭随机伤害时的取值，实际生效见 cat.claw.damage.ratio"));
            // The value text is chosen by the MatchRules.RandomClawDamage switch. When it is true,
            // the min and max ratios are multiplied by 100 and printed as a percentage range;
            // ratios of 0.1 and 0.5, for example, give a 10%~50% range. When it is false, the
            // fixed ClawDamage is printed with the fixed marker. The branch is taken once, when
            // Build runs.
            l.Add(new RuleEntry("cat.claw.damage.ratio", "爪刀命中伤害（当前生效口径）",
                MatchRules.RandomClawDamage
                    ? $"目标 MaxHp 的 {MatchRules.ClawDamageMinRatio * 100f}%~{MatchRules.ClawDamageMaxRatio * 100f}% 随机"
                    : $"{MatchRules.ClawDamage}（固定）",
                RuleSource.UserSpec,
                "用户 2026-10-24 指令：「瞄准环内命中，随机打掉 10%~50% 伤害」",
                "与 wiki 的固定 50 是两种口径，冲突已显式登记而不是悄悄改数。" +
                "开关为 MatchRules.RandomClawDamage，随机数用确定性 RNG（SimRandom），" +
                "服务端与客户端同帧同种子算出同一值"));
            // The value describes the three checks only as text; the range and half-angle it
            // relies on appear as their own Pending entries, cat.claw.range and
            // cat.claw.halfangle.
            l.Add(new RuleEntry("cat.claw.aim", "爪刀命中判定", "瞄准环锁定 + 范围 + 扇区",
                RuleSource.UserSpec,
                "用户 2026-10-24 指令：「老鼠靠近并在瞄准环内」",
                "客户端只负责把瞄准环内的目标 id 发给服务端；服务端仍用 ClawRange / " +
                "ClawHalfAngle 校验，不能靠改客户端放大命中"));
            // Hit and miss cooldowns are separate UserSpec entries. What counts as a hit is
            // recorded apart as the Pending entry cat.claw.cd.edge, so the given values and the
            // unresolved classification are counted under different sources.
            l.Add(new RuleEntry("cat.claw.cd.hit", "爪刀 CD（命中）", $"{MatchRules.ClawCooldownHit}s",
                RuleSource.UserSpec,
                "用户 2026-10-28：「猫的攻击冷却：命中冷却5s，未命中冷却2s」",
                "「命中」的判据见 cat.claw.cd.edge；wiki 有「不同角色爪刀 CD 不同」的说法，" +
                "本值尚未按角色细分"));
            l.Add(new RuleEntry("cat.claw.cd.miss", "爪刀 CD（未命中）", $"{MatchRules.ClawCooldownMiss}s",
                RuleSource.UserSpec,
                "用户 2026-10-28 同上", "落空 / 无敌挡下 / 打桌子都走这一档"));
            // Its value text lists which outcomes fall on which side. It must be kept in step by
            // hand with the miss entry's note, because both are literal strings.
            l.Add(new RuleEntry("cat.claw.cd.edge", "爪刀「命中」的边界口径",
                "打鼠(含击倒/机械鼠)=命中；落空·无敌·打桌=未命中",
                RuleSource.Pending,
                "用户只给了命中 / 未命中两档，未定义这三个边界",
                "打桌子归未命中是刻意的：拆桌有独立收益，给它 5s 会把拆桌节奏砍掉一半以上，" +
                "而用户没提过桌子"));
            // Recorded as UserSpec. Its note names Stun() and TickGrabStruggle as where the
            // behaviour lives, which this ledger only refers to.
            l.Add(new RuleEntry("cat.stun.drop", "猫被砸晕时丢下怀里的鼠", "丢下（鼠回到倒地状态）",
                RuleSource.UserSpec,
                "用户 2026-10-28：「猫被砸晕后丢下老鼠」",
                "砸晕 = 冰块 / 小鞭炮 / 修理锤三档（都走 Stun()）；猫被爪刀打倒本来就会被 " +
                "TickGrabStruggle 放人（抓他的人不是 Active），那条不用另做"));
            // Range and half-angle are printed with m and degree suffixes respectively. Both
            // remain Pending placeholders.
            l.Add(new RuleEntry("cat.claw.range", "爪刀范围", $"{MatchRules.ClawRange}m",
                RuleSource.Pending, "wiki 只给相对参考，无绝对米制值", "占位值，待按关卡尺度校准"));
            l.Add(new RuleEntry("cat.claw.halfangle", "爪刀扇形半角", $"{MatchRules.ClawHalfAngle}°",
                RuleSource.Pending, "wiki 只有「前方一定范围内」这类方向性描述，无角度原文",
                "占位值 MatchRules.ClawHalfAngle；服务端用它做扇区校验，客户端瞄准环不能替代这一层"));
            // The value 0 is literal text, and rift.dmg.claw further down restates the same zero
            // for rift damage.
            l.Add(new RuleEntry("cat.rift.bonus", "猫方破坏增伤", "0", RuleSource.Wiki,
                "mechanics/character：「（猫）破坏增伤均为 0」",
                "→ 爪刀不能对墙缝造成伤害，与用户设计稿一致"));

            // Both downed durations print straight from MatchRules. The wiki figures quoted in
            // Origin are literal, so they can disagree with the printed value if the constants are
            // retuned.
            l.Add(new RuleEntry("rat.down.duration", "鼠方虚弱（倒地）时长", $"{MatchRules.RatDownedDuration}s",
                RuleSource.Wiki, "mechanics/hp：「鼠方虚弱后进入倒地状态 10s」", "期间可被猫抓起、禁技能、大幅降移速与跳跃"));
            l.Add(new RuleEntry("cat.down.stun", "猫方虚弱眩晕时长", $"{MatchRules.CatDownedStun}s",
                RuleSource.Wiki, "mechanics/hp：「原地眩晕 6.9s，但期间获得 50Hp/s 的额外恢复」"));
            // The F2 format prints the multiplier with two decimals; a value of 0.5, for example,
            // prints as 0.50.
            l.Add(new RuleEntry("rat.downed.move", "倒地移速倍率", $"{MatchRules.RatDownedSpeedMul:F2}",
                RuleSource.Pending, "wiki：「大幅降低移动速度和跳跃高度」，未给倍率", "占位值"));

            // ---------------- 移动 / 跳跃（用户 2026-10-24：「添加空格跳跃功能」）
            //
            // 这一整组 wiki 都没有原文，必须逐条对上来源：
            //   · 「按 Space 跳跃」—— wiki **未覆盖**
            //   · 「初速 / 重力」    —— wiki **未覆盖**
            //   · 「跳起能越过 0.8m 的桌子、跳不过 4.2m 的机柜/墙壁」—— wiki 未给数值
            // 所以这一组**不得**归入 Wiki 源。wiki 只有一条方向性描述：「虚弱/搬运状态下
            // 可能大幅降低移动速度和跳跃高度」—— 它只说「降低跳跃」，不给跳跃高度
            l.Add(new RuleEntry("move.jump", "跳跃", $"空格起跳，初速 {MatchRules.JumpSpeed}m/s、重力 {MatchRules.Gravity}m/s²" +
                                                     $"（顶点约 {MatchRules.JumpSpeed * MatchRules.JumpSpeed / (2f * MatchRules.Gravity):F2}m）",
                RuleSource.UserSpec,
                "用户 2026-10-24 指令：「添加空格跳跃功能」",
                "wiki 的经典模式没有跳跃机制原文（原文只提到「虚弱/搬运会降低跳跃高度」这一方向性描述）。" +
                "该机制属于用户明确要求的新增，不是从 wiki 推导；数值见 move.jump.value，随工作台 0.8m / 机箱 1.1m 校准"));
            // The apex shown in move.jump above is v²/(2g), with JumpSpeed as v and Gravity as g,
            // printed with two decimals; v = 5 and g = 10, for example, give 25/20 = 1.25. The
            // 1.41m in this note is literal text and does not follow those constants.
            l.Add(new RuleEntry("move.jump.value", "跳跃数值", $"初速 {MatchRules.JumpSpeed} / 重力 {MatchRules.Gravity}",
                RuleSource.UserSpec,
                "用户指令 + 关卡尺度校准",
                "越障高度按顶点 1.41m 设计：可越过 0.8m 工作台，无法越过 4.2m 机柜与 9m 边界墙"));
            // The heights in this note are float literals interpolated as text, not reads of map
            // data. They print the same whatever obstacles the map actually builds.
            l.Add(new RuleEntry("move.block.height", "阻挡物高度参与碰撞", "脚底高于顶面即可通过；可站上顶面",
                RuleSource.UserSpec,
                "跳跃机制的必然结果（否则跳起来会穿过桌面或卡在半空）",
                $"高度谱（按跳跃顶点 1.41m 分界）：电缆 {0.28f}m / 低石 {0.7f}m / 工作台 {0.8f}m / 机箱 {1.1f}m ← 可跳上；" +
                $"中石 {1.8f}m / 高石 {2.6f}m / 门扇 {3.2f}m / 隔墙 {3.6f}m / 机柜 {4.2f}m / 石柱 {6.0f}m / 舱壁与边界墙 {12.4f}m ← 只能绕行"));
            // Only a reference to MatchMap.CreateBlockout is kept; the obstacle count itself is
            // not stored here.
            l.Add(new RuleEntry("map.blockout", "关卡障碍物布局", "10 类静态阻挡（数量见 MatchMap.CreateBlockout）",
                RuleSource.UserSpec,
                "用户 2026-10-24：「添加一些障碍物如桌子，机箱」→「添加更多的障碍物」；" +
                "2026-10-25 重新划分为四个房间",
                "纯几何布局，不含任何玩法机制，不改变平衡；可行性与「点位不被埋」由 " +
                "CoreHarness 场景 K 强制校验"));
            // Kept separate from table.break.hits, so layout and breakability can each be changed
            // and re-sourced on their own.
            l.Add(new RuleEntry("map.tables", "可破坏桌子的数量与位置", "3 张，全在大厅",
                RuleSource.UserSpec,
                "用户 2026-10-25：「大厅（包含3个机箱和3个桌子）」+「猫可以攻击桌子3下破坏桌子」",
                "数量与位置属于地图布局（与其它障碍物同性质）；「可破坏」由 table.break.hits 单独登记"));

            // ---------------- 两层地图 + 电梯（2026-10-26）
            //
            // 层高不是随便挑的数字，是相机几何反推出来的：
            //   · z = 1.2 + d·sin38°，经典模式操控距离 d = 9.5 → 机位高 ≈ 7.05m
            //   · 地板到天花板的净空必须投影得进视口
            //   · 净空低于 5.0m 时一层镜头只能贴到角色身后 4m 内
            // 改层高 = 改相机 = 整张图要重排，所以这里登记的不是「可调参数」而是设计约束
            l.Add(new RuleEntry("map.layers", "楼层数与本作层高",
                $"2 层：一层 y=0（地下机房）/ 二层 y={6.2f}m；楼板厚 {0.3f}m，每层净空 {6.2f - 0.3f}m",
                RuleSource.UserSpec,
                "用户 2026-10-26：「添加2层，地下层和地上层用一个电梯相连」",
                $"层高**不是**可选数值：它由相机反推（机位 1.2 + 9.5·sin38° ≈ 7.05m，净空低于 5.0m 时一层镜头只能贴到角色身后 4m 内）。" +
                $"改层高等于重做整张图与所有二层点位"));
            // Elevator entries are UserSpec except the speed and dwell, which follow as Pending
            // placeholders read from MatchRules.ElevatorSpeed and ElevatorDwell.
            l.Add(new RuleEntry("elevator.link", "两层之间的通道", "只有电梯；二层不设鼠洞",
                RuleSource.UserSpec,
                "用户 2026-10-26：「地下层和地上层用一个电梯相连」",
                "如果二层也有鼠洞，跨层就退化成「走两步」的免费捷径，电梯只是装饰。" +
                "现在二层的奶酪必须先坐电梯搬下来才能推进洞 —— 电梯因此是玩法主轴"));
            // The value text states a tolerance of ±0.30m as literal text; it is not interpolated
            // from a constant.
            l.Add(new RuleEntry("elevator.rider", "电梯载人的判据", "XZ 在轿厢内 **且** 脚底贴着轿厢地板（±0.30m）",
                RuleSource.UserSpec, "载人机制的必要条件（用户未描述细节）",
                "只判 XZ 会把**井口正下方**那一层的人一起抬上去 —— 表现是「在一层路过井口被凭空运走」。" +
                "轿厢不进 Map.Blockers：它是会动的支撑面，不是静态几何"));
            // The value text defines three cases by where the car is and whether it is moving;
            // ignoring E while moving is listed as part of the rule.
            l.Add(new RuleEntry("elevator.interact", "电梯的 E 语义", "轿厢在本层且在轿厢内 = 出发；轿厢在另一层 = 呼叫；运行中忽略 E",
                RuleSource.UserSpec,
                "用户只规定「用一个电梯相连」，未描述怎么用",
                "刻意**不**做「上/下」两个键：只有两层，按下 E 时的唯一意图就是「去另一层」，所以不存在需要选择的方向"));
            // Pending：用户只给了「相连」，未给速度；wiki 无电梯机制。
            // 6.2m 行程约 2.4s —— 与跑过一间房（约 3s）同量级。
            l.Add(new RuleEntry("elevator.speed", "轿厢升降速度", $"{MatchRules.ElevatorSpeed}m/s",
                RuleSource.Pending,
                "用户未指定速度；wiki 无电梯机制",
                "占位值：6.2m 行程约 2.4s，比跑过一间房短一点，也不会长到能拿来躲爪刀" +
                "（CD 2.0s）"));
            // 「到站停靠」是保护窗口：
            // 不到站的停靠会让**外部呼梯**抢走刚落地的轿厢 —— 日志里一秒之内
            // 「电梯到达」与「呼叫电梯」成对出现，之后每 2 秒来回一趟。
            l.Add(new RuleEntry("elevator.dwell", "轿厢到站停靠",
                $"{MatchRules.ElevatorDwell}s 内只接受轿厢内乘客的 E（轿厢无人则立刻结束）",
                RuleSource.Pending,
                "用户 2026-10-27 报「坐电梯会卡住」后补的边界；wiki 无电梯机制",
                "不到站的停靠会让**外部呼梯**把刚落地的轿厢当场叫走：日志实测「电梯到达」与" +
                "「呼叫电梯」同一秒，之后每 2 秒来回一趟，乘客被困在轿厢里。只要轿厢里没人，" +
                "停靠立即结束，正常下车不会有等待感"));
            // Four grids comes from 2 layers × 2 factions = 4. The value is literal, so adding a
            // layer or a faction requires editing this text by hand.
            l.Add(new RuleEntry("nav.layer", "导航按层建表", "2 层 × 2 阵营 = 4 张网格；跨层目标交给电梯",
                RuleSource.UserSpec,
                "两层的必然结果（网格是 2D 的，不知道「这里踩空会掉下去」）",
                "井口在网格上按硬阻挡处理（HasGround 判据），否则 AI 会把井口当成通往一层的路"));

            // ---------------- 房间划分（用户 2026-10-25 逐间给出设施清单）
            //
            // 房间只做「这个点在哪间房」的纯查询，不接任何规则，
            //   不会改变伤害 / 移动 / 视野。
            // 布局是 2×2 + 十字隔墙：
            //   两间房在对角只共享十字路口一个点 → 在那里开门等于把四间房打通成一片，
            //   「任意两间都有门」在几何上不成立；环形（大厅↔控制↔电房↔杂物↔大厅）
            //   同时满足「相邻都有门」与「关一扇门堵不死人」。
            l.Add(new RuleEntry("map.rooms", "房间划分", "4 间：大厅 / 控制室 / 电房 / 杂物间",
                RuleSource.UserSpec, "用户 2026-10-25：「把场地分为 4 个房间」，并逐间指定了设施",
                "2×2 排布 + 十字隔墙；房间只用于归属判定与小地图，不参与任何规则（不改变伤害 / 移动 / 视野）"));
            // The value text encodes counts per room; the lobby's 3 tables agree with map.tables
            // above only because both are typed by hand.
            l.Add(new RuleEntry("map.rooms.content", "各房间设施",
                "大厅 3 机箱 + 3 桌子｜控制室 5 机柜｜电房 3 机柜 + 8 电缆｜杂物间石头 + 石柱",
                RuleSource.UserSpec, "用户 2026-10-25 逐间列出的设施清单",
                "石头分 0.7/1.8/2.6 三档（可踩着低石爬高石）；鼠窝放在杂物间西南角，不额外占房间"));
            // The ring has four doors because each of the four rooms links to its two neighbours:
            // 4 rooms × 2 links / 2 ends per door = 4.
            l.Add(new RuleEntry("map.doors", "房间门的连接方式", "4 扇，环形：大厅↔控制室↔电房↔杂物间↔大厅",
                RuleSource.UserSpec, "用户 2026-10-25：「每个房间之间有门连接」",
                "四间房在对角只共享十字路口一个点，若在那里开门等于把四间房打通成一片，" +
                "所以「任意两间都有门」在几何上不成立；环形是最接近的合法解，且保证关一扇门堵不死人"));
            // Per the note, opening and closing each count as one use. Starting closed with a
            // limit of 5, presses one to four give open, closed, open, closed, and the fifth fixes
            // the door open.
            l.Add(new RuleEntry("door.use.limit", "门的开关次数上限", $"{MatchRules.DoorUseLimit} 次",
                RuleSource.UserSpec, "用户 2026-10-25：「5 次开关门损坏保持开启」",
                "开、关各算一次；第 5 次按下即损坏，该次不再翻转状态，直接把门定在开启"));
            l.Add(new RuleEntry("door.break.keepopen", "门损坏后的状态", "保持开启，且不再响应 E",
                RuleSource.UserSpec, "同上",
                "不是锁死也不是消失：双方都能直接穿过，门变成普通门洞"));
            // Printed from MatchRules.DoorInteractRadius. The 2.2m the note compares it with is
            // literal text, not a read of ClawRange.
            l.Add(new RuleEntry("door.interact.radius", "开关门的判定半径", $"{MatchRules.DoorInteractRadius}m",
                RuleSource.Pending, "用户只规定「E 开关门」，未给判定半径；wiki 无门机制原文",
                "占位值：与爪刀范围 2.2m 同档，站在门口一伸手就能按到"));

            // ---------------- 桌子（用户 2026-10-25）
            l.Add(new RuleEntry("table.duck.rat", "鼠可以从桌子底下钻过去", "桌子对鼠不做碰撞，对猫做",
                RuleSource.UserSpec,
                "用户 2026-10-25：「添加老鼠可以钻到桌子底下」。wiki 无桌子机制原文",
                "桌下的鼠同时免疫爪刀（桌板挡住了）——否则「钻桌底」只是走位小技巧、不构成掩体；" +
                "反制是猫花 3 爪把桌子拆掉，所以不是无敌"));
            // Only the count is interpolated. What counts towards it, and what happens after
            // breaking, is held only in the note.
            l.Add(new RuleEntry("table.break.hits", "桌子被打烂所需爪刀次数", $"{MatchRules.TableBreakHits} 下",
                RuleSource.UserSpec,
                "用户 2026-10-25：「猫可以攻击桌子3下破坏桌子」",
                "只数爪刀命中，开关门/道具爆炸都不算；打烂后桌子对双方都不再阻挡"));

            // ---------------- 鼠方瞬间治疗（用户 2026-10-25：「每 30s 拥有瞬间治疗药水」）
            // 冷却是内核记账（Agent.HealCdLeft），客户端只显示、不判定。
            // 开局即为可用状态（0 冷却起步）
            l.Add(new RuleEntry("rat.heal.cooldown", "鼠方瞬间治疗的冷却", $"{MatchRules.RatHealCooldown}s",
                RuleSource.UserSpec,
                "用户 2026-10-25：「每 30s 拥有瞬间治疗药水」→ 2026-10-26 改为「60s」",
                "冷却由内核记账（Agent.HealCdLeft），客户端只显示不判定；开局即为可用状态（0 冷却起步）；" +
                "60s 下满血误按的代价是整整一分钟没有自救手段，所以「满血不烧冷却」这条边界更要紧"));
            // The F1 format prints one decimal, so 0.5 prints as 0.5. The note asks that cooldown
            // and ratio change together. Both values here are read from MatchRules and follow the
            // constants, but the 60s and 50% inside the note text do not.
            l.Add(new RuleEntry("rat.heal.ratio", "鼠方瞬间治疗的回复量", $"MaxHp × {MatchRules.RatHealMaxHpRatio:F1}",
                RuleSource.UserSpec,
                "用户 2026-10-25：「按一下 z 可以恢复 80% 的血」→ 2026-10-26 改为「+50%」",
                "按 MaxHp 比例算并截断到 MaxHp（与修理锤「扣 MaxHp 20%」同一口径）；" +
                "治疗只回血，不解除眩晕/冰冻/夹住（用户未要求解控）；冷却与回复量**成对**改（60s × 50%），单改一个等于没改到位"));
            // Pending because the rule extends a single stated case to four more states; the note
            // gives the current choice.
            l.Add(new RuleEntry("rat.heal.edge", "瞬间治疗的边界口径", "倒地/被抱/被绑/眩晕/夹住不可用；满血按不消耗冷却",
                RuleSource.Pending,
                "用户只说了「倒地时不可用」，没有规定其余无法行动的状态，也没规定满血时按会不会烧冷却",
                "现按 CanAct 一票否决（其余四种状态同样连移动都被封），满血时 no-op 且不进冷却"));

            // ---------------- 鼠洞与鼠窝（用户 2026-10-24，需求文档「老鼠刷新点」节）
            l.Add(new RuleEntry("map.holes.wall", "主场景鼠洞数量与位置", "8 个，四面墙各 2 个，全部贴墙",
                RuleSource.UserSpec,
                "用户 2026-10-24：「鼠洞有 8 个，分布在不同墙上而不是在地上」",
                $"洞口拆成「墙面洞心 + 法线」，判定点沿法线外推 {1.1f}m；由 CoreHarness K8 校验贴墙与分布"));
            // Nest holes are counted apart from the eight wall holes of map.holes.wall. The count
            // is literal text, not read from the map.
            l.Add(new RuleEntry("nest.holes", "鼠窝里的鼠洞数量", "5 个",
                RuleSource.UserSpec, "用户 2026-10-24：「小空间里有 5 个鼠洞」",
                "鼠窝洞只作出入口，不吃奶酪（HoleKind.Nest），也够不着推奶酪的判定"));
            // Printed from MatchRules.NestHoldDuration. The 10s in Origin is a quoted instruction
            // and does not follow the constant.
            l.Add(new RuleEntry("nest.hold", "开局鼠窝封锁时长", $"{MatchRules.NestHoldDuration}s", RuleSource.UserSpec,
                "用户 2026-10-24：「刚开局 10s 内，所有老鼠在一个小空间里面」",
                "封锁期内按 E 不会出窝；封锁不是靠禁止移动，而是鼠窝四面被 9m 舱壁围死，鼠本来就走不出去"));
            // The fallback in the note covers the case where all eight wall holes are occupied, so
            // an exit target always exists.
            l.Add(new RuleEntry("nest.exit.random", "出窝落点", "随机挑一个未被占用的主场景洞",
                RuleSource.UserSpec,
                "用户 2026-10-24：「10s 后可以找一个鼠洞进去，进去后随机从一个主场景里的鼠洞出来」",
                "优先排除已被奶酪占用的洞（洞被堵住还从里面钻出来说不通）；8 个洞全被占用时退回全部，避免鼠被永远锁在鼠窝"));
            // Like the other Pending radius entries, only the MatchRules value is printed; Origin
            // explains why no sourced figure exists.
            l.Add(new RuleEntry("nest.enter.radius", "钻进鼠窝洞的判定半径", $"{MatchRules.NestEnterRadius}m",
                RuleSource.Pending, "wiki 与用户指令均未给判定半径", "占位值 MatchRules.NestEnterRadius"));
            // Pending because the instruction leaves staying in the nest undefined; the value
            // records the current choice.
            l.Add(new RuleEntry("nest.stay", "开锁后是否强制出窝", "不强制，鼠想待多久由玩家决定",
                RuleSource.Pending,
                "用户只说「10s 后可以找一个鼠洞进去」，未规定必须离开",
                "不强制：鼠窝是安全屋但推奶酪必须出去，所以不构成「躲着就赢」"));

            // ---------------- 奶酪（items/奶酪 + mechanics/character 附2）
            l.Add(new RuleEntry("move.jump.cheese", "搬奶酪时跳跃倍率", $"{MatchRules.CheeseJumpMul:F2}x",
                RuleSource.Pending,
                "items/奶酪：「拾取后降低移速、跳跃高度和视野范围」——只给方向，无倍率",
                "占位值 MatchRules.CheeseJumpMul；同句提到的「视野范围收缩」wiki 也未给数值，暂未实现"));
            // The 12.5s crossing time in the note is 80 / 6.4 = 12.5, and the 15.6% gap is (7.4 −
            // 6.4) / 6.4 ≈ 0.156. Both are literal, so retuning RatMoveSpeed or CatMoveSpeed
            // updates the value but not these figures.
            l.Add(new RuleEntry("move.speed.rat", "鼠方基准移速", $"{MatchRules.RatMoveSpeed}m/s", RuleSource.Pending,
                "wiki 无米制移速原文",
                "两次用户校准：2026-10-25「老鼠太慢了」5.0 → 7.0；2026-10-26「老鼠太厉害」7.0 → 6.4。" +
                "现 6.4（80×80m 横穿约 12.5s），猫鼠差 1.0（15.6%）。尺度下界 6.0，再低会回到拖沓"));
            // The earlier gap in this note checks out the same way: (7.4 − 7.0) / 7.0 ≈ 0.057, or
            // 5.7%. It is also literal text.
            l.Add(new RuleEntry("move.speed.cat", "猫方基准移速", $"{MatchRules.CatMoveSpeed}m/s", RuleSource.Pending,
                "wiki 无米制移速原文",
                "2026-10-25 与鼠速同步校准：5.8 → 7.4。2026-10-26 削弱鼠方时**猫不动** —— 猫鼠差由 0.4（5.7%）拉到 1.0（15.6%），" +
                "追杀时猫每秒净追近 1m"));

            // Two Wiki entries cite the same sentence. The count reads MatchRules.CheeseCount,
            // while the spawn mode below is a literal 1 → 5 that will not follow a changed count.
            l.Add(new RuleEntry("cheese.count", "单局奶酪数量", $"{MatchRules.CheeseCount}", RuleSource.Wiki,
                "items/奶酪：「依次自然刷新 5 块」", "「依次」为原文，故实现为递进刷新而非一次性铺满"));
            l.Add(new RuleEntry("cheese.spawn.mode", "刷新方式", "递进刷新（1 → 5）", RuleSource.Wiki,
                "items/奶酪：「依次自然刷新 5 块」"));
            // The F2 format prints two decimals, as with the other multiplier entries.
            l.Add(new RuleEntry("cheese.carry.slow", "搬运时移速倍率", $"{MatchRules.CheeseCarrySpeedMul:F2}",
                RuleSource.Pending, "items/奶酪：「拾取后降低移速、跳跃高度和视野范围」，未给倍率", "占位值"));
            // One rat at 100% over 20s gives 5%/s. With the global factors from
            // cheese.push.global, a single push takes 20 / 0.8 = 25s in the first three minutes
            // and 20 / 1.2 ≈ 16.7s after them.
            l.Add(new RuleEntry("cheese.push.base", "单人推速基准", $"{MatchRules.PushRateBase:F1}%/s",
                RuleSource.UserSpec,
                "用户 2026-10-24：「20s 推完」→ 100% / 20s = 5%/s；wiki mechanics/character 附2 只给「%/s 随角色不同」",
                "20s 是单人满进度口径；前 3min -20% 后 +20% 的 wiki 倍率仍然乘在上面（实际约 25s）"));
            // Only the duration is interpolated. Pause, resume and reset behaviour is described in
            // the note alone.
            l.Add(new RuleEntry("cheese.pickup.time", "扛起读条", $"{MatchRules.CheesePickupDuration}s",
                RuleSource.UserSpec,
                "用户 2026-10-24：「在奶酪旁边按 e 一下，3s 后扛起奶酪」",
                "按一下 E 启动；走开暂停但不清零；被爪刀打断则重新读"));
            // Pending placeholder radius, printed with an m suffix.
            l.Add(new RuleEntry("cheese.pickup.radius", "扛起奶酪判定半径", $"{MatchRules.CheesePickupRadius}m",
                RuleSource.Pending, "wiki 无判定半径", "占位值 MatchRules.CheesePickupRadius"));
            // Per its note, this radius decides whether a dropped cheese is placed at the hole or
            // left on the ground.
            l.Add(new RuleEntry("cheese.hole.insert.radius", "「放在洞口旁」判定半径", $"{MatchRules.CheeseHoleInsertRadius}m",
                RuleSource.Pending, "wiki 无判定半径", "占位值 MatchRules.CheeseHoleInsertRadius；决定 Q 放下后是直接就位还是留在地上"));
            // Literal key name; no key binding is read here.
            l.Add(new RuleEntry("cheese.drop.key", "放下键", "Q",
                RuleSource.UserSpec, "用户 2026-10-24：「按 q 放下」",
                "Q 同时是投掷道具键，手上只有其中一种，不冲突"));
            // The value text describes both how pushing starts and how it is kept going, in one
            // literal string.
            l.Add(new RuleEntry("cheese.push.trigger", "推动触发", "洞口旁按一下 E 开始推，站住自动持续",
                RuleSource.UserSpec,
                "用户 2026-10-24：「奶酪放在鼠洞旁边，按一下 e 就可以推」",
                "取消原来的「按住 F 持续推」"));
            // Value and note both name Hole fields (Delivered, CheeseId). These are literal text
            // and are not checked against the real type.
            l.Add(new RuleEntry("cheese.hole.occupied", "推完后洞口标记为已被占用",
                "Delivered = true，洞里不再挂奶酪",
                RuleSource.UserSpec,
                "用户 2026-10-24：「推完后该鼠洞标记为已被占用」",
                "占用后：不再接受奶酪、不再作为鼠的出窝落点、洞口表现变琥珀并出现塞子。" +
                "推完时同时把 Hole.CheeseId 清成 -1 —— 只留 Delivered 一条判据，" +
                "避免「判据写错还会被另一个条件顺手挡住」"));
            // Progress survives an interruption, which matches cheese.progress.owner below:
            // progress belongs to the hole, not to the pusher.
            l.Add(new RuleEntry("cheese.push.break", "推奶酪中断", "离开有效半径或被爪刀命中 → 停止推，洞口进度保留",
                RuleSource.UserSpec, "用户 2026-10-24：「离开或推奶酪过程中被攻击则保留进度但停止推」",
                "回来再按 E 从原进度继续"));
            // The percentages are literal text; cheese.push.base shows how they change the 20s
            // base.
            l.Add(new RuleEntry("cheese.push.global", "推速全局修正", "前 3min -20%；3min 后 +20%",
                RuleSource.Wiki, "mechanics/character 附2：「前 3 分钟推速 -20%；3 分钟后推速 +20%」"));
            // Linear stacking means n rats push n times as fast; with the 5%/s base, two rats give
            // 10%/s and finish in 10s before global factors.
            l.Add(new RuleEntry("cheese.push.multi", "多鼠同推叠加", "线性叠加（n 只 → n 倍）",
                RuleSource.Pending,
                "wiki 只说明推速「单人推完一块」的定义，未给多人叠加系数",
                "用户设计稿要求「搬运速度叠加加速」，叠加公式待确认"));
            // Progress held by the hole means a cheese taken away and returned does not carry
            // progress of its own.
            l.Add(new RuleEntry("cheese.progress.owner", "进度归属", "挂在洞口，不挂在奶酪",
                RuleSource.Wiki, "mechanics/character 附2：「奶酪进度与洞口而非奶酪挂钩」", "实现为洞口进度，奶酪只是载体"));
            // Wiki-sourced. Its note links it to the placement entry cheese.hole.insert.radius
            // above.
            l.Add(new RuleEntry("cheese.hole.insert", "投掷入洞 / 就位",
                "投入空置鼠洞后自动就位，可直接推",
                RuleSource.Wiki, "items/奶酪：「投掷到空置的老鼠洞内时会自动填入」",
                "用户新流程里对应「扛着在洞口旁按 E 放下并就位」"));
            // The start radius here and the release radius in the next entry are separate values.
            // Pushing starts inside CheesePushRadius and stops only beyond the wider
            // CheesePushReleaseRadius; with a 1.6m start, for example, the note's 0.4m gap puts
            // release at 2.0m.
            l.Add(new RuleEntry("cheese.push.radius", "推奶酪有效半径（启动）", $"{MatchRules.CheesePushRadius}m",
                RuleSource.Pending, "wiki 无判定半径", $"占位值 MatchRules.CheesePushRadius，关卡尺度相关；停止判据见 cheese.push.release_radius"));
            // 启动与释放不是一个数（滞回）
            l.Add(new RuleEntry("cheese.push.release_radius", "停止推的半径（滞回）", $"{MatchRules.CheesePushReleaseRadius}m",
                RuleSource.Pending, "wiki 无判定半径",
                "占位值 MatchRules.CheesePushReleaseRadius；比启动半径宽 0.4m，否则被队友挤一下就断推"));
            // The distance used is the smaller of the distance to the cheese and the distance to
            // the hole, so standing close to either one counts.
            l.Add(new RuleEntry("cheese.push.reach", "推入判据距离对象", "距奶酪 / 距洞口取较小值",
                RuleSource.UserSpec, "用户 2026-10-24：「奶酪放在鼠洞旁边」；玩家心智上是「在奶酪旁推」",
                "启动与维持必须用同一个判据，否则会出现「按 E 启动即断开、看起来推不进去」"));

            // ---------------- 墙缝（fixtures/墙缝 + mechanics/character）
            l.Add(new RuleEntry("rift.trigger", "开启条件", "5 块奶酪全部运送完成", RuleSource.UserSpec,
                "用户设计稿", "wiki 原文只说「进入墙缝期后」，未给触发条件"));
            // The hit estimate in the note is literal text and is not recomputed from RiftBaseHp.
            l.Add(new RuleEntry("rift.hp", "墙缝血量", $"{MatchRules.RiftBaseHp}", RuleSource.Pending,
                "fixtures/墙缝 无血量数值；modes/经典奶酪赛 正文为「待补充」",
                "占位值：按破墙伤害 3~7 折算约需 10~18 次道具命中"));
            // This entry restricts rift damage sources; the per-item figures follow as separate
            // entries.
            l.Add(new RuleEntry("rift.damage.source", "可伤害墙缝的来源", "仅投掷道具 / 角色技能",
                RuleSource.UserSpec, "用户设计稿", "与 wiki 侧证据一致：角色页载明猫方「破坏增伤均为 0」"));
            // The per-item rift damages here are literal strings, unlike item.ice.dmg and
            // item.firecracker.dmg, which read MatchRules.
            l.Add(new RuleEntry("rift.dmg.ice", "冰块破墙伤害", "3", RuleSource.Wiki,
                "items/冰块：「破墙伤害：3」", "→ 冰块"));
            l.Add(new RuleEntry("rift.dmg.plate", "盘子破墙伤害", "5", RuleSource.Wiki,
                "items/盘子：「破墙伤害：5」"));
            l.Add(new RuleEntry("rift.dmg.firecracker", "小鞭炮破墙伤害", "7", RuleSource.Wiki,
                "items/小鞭炮：「破墙伤害：7」", "→ 小鞭炮"));
            l.Add(new RuleEntry("rift.dmg.firecracker_bundle", "鞭炮束破墙伤害", "4", RuleSource.Wiki,
                "items/鞭炮束：「破墙伤害：4」"));
            // The 0 repeats cat.rift.bonus from the character section, under a rift-specific Id.
            l.Add(new RuleEntry("rift.dmg.claw", "爪刀破墙伤害", "0", RuleSource.Wiki,
                "mechanics/character：猫方破坏增伤 0", "爪刀不参与破墙"));
            // Literal value with a Wiki source; no constant backs it.
            l.Add(new RuleEntry("rift.tooltip", "墙缝定位", "显示在小地图上", RuleSource.Wiki,
                "fixtures/墙缝：「墙缝会显示在小地图上」"));
            // The three rift radii and the rift count are Pending placeholders printed from
            // MatchRules.
            l.Add(new RuleEntry("rift.hit.radius", "投掷命中墙缝判定半径", $"{MatchRules.RiftHitRadius}m",
                RuleSource.Pending, "wiki 无判定半径", "占位值"));
            l.Add(new RuleEntry("rift.count", "墙缝数量", $"{MatchRules.RiftCount}", RuleSource.Pending,
                "wiki 无每张地图的墙缝数量原文", "占位值 MatchRules.RiftCount"));
            l.Add(new RuleEntry("rift.hole.radius", "裂隙逃生判定半径", $"{MatchRules.RiftHoleRadius}m",
                RuleSource.Pending, "wiki 无判定半径", "占位值 MatchRules.RiftHoleRadius"));
            // 墙缝果盘（用户 2026-10-26：「在墙缝周围生成冷却10s，15个果的果盘」）
            // 取代旧口径「墙缝期鼠方 AI 走到墙前扔小鞭炮」—— AI 版会让鼠方破墙手段无限，
            // 而用户要的是**有限资源 + 玩家主动采**。
            l.Add(new RuleEntry("rift.plate.fruits", "果盘容量", $"{MatchRules.RiftPlateFruits} 颗", RuleSource.UserSpec,
                "用户 2026-10-26：「在墙缝周围生成冷却10s，15个果的果盘」",
                $"替代旧口径「AI 走到墙前自己补一枚小鞭炮」——鼠方有稳定破墙手段但不再是无限"));
            // Per the note, the timer starts on a pick and the plate refills to full when it
            // reaches zero; fruit left on the plate can still be taken during the wait.
            l.Add(new RuleEntry("rift.plate.cooldown", "果盘补货周期", $"{MatchRules.RiftPlateCooldown}s", RuleSource.UserSpec,
                "用户 2026-10-26：「冷却10s」",
                "口径：采果后起 10s 计时，归零把盘补满到 15 颗；冷却期间盘里剩余的果仍可采"));
            // The ratio is multiplied by 100 for display, so 0.003 prints as 0.3%. With a rift
            // MaxHp of 1000, for example, each fruit removes 3.
            l.Add(new RuleEntry("rift.fruit.damage", "每颗果的破墙伤害", $"墙缝 MaxHp 的 {MatchRules.RiftFruitDamageRatio * 100f}%", RuleSource.UserSpec,
                "用户 2026-10-26：「每个果减少墙缝0.3%的血」",
                "按 MaxHp 百分比而不是固定值 —— 否则改墙缝血量时果盘会静默变强/变弱"));
            // Count, spawn radius and use radius of the plates are Pending and printed from
            // MatchRules.
            l.Add(new RuleEntry("rift.plate.count", "果盘数量", $"{MatchRules.RiftPlateCount}", RuleSource.Pending,
                "用户只说「在墙缝周围生成」，未给数量", "占位值 MatchRules.RiftPlateCount"));
            l.Add(new RuleEntry("rift.plate.radius", "果盘距墙缝的生成半径", $"{MatchRules.RiftPlateRadius}m", RuleSource.Pending,
                "wiki 与用户口径均未给", "占位值；落点会跳过障碍物"));
            // Its note ties the HUD prompt to the same constant, so changing RiftPlateUseRadius
            // moves both the check and the prompt.
            l.Add(new RuleEntry("rift.plate.use_radius", "采果交互半径", $"{MatchRules.RiftPlateUseRadius}m",
                RuleSource.Pending, "wiki 与用户口径均未给",
                $"占位值；HUD 用同一个常量提示「E 取果」，避免提示与判定不一致"));
            // Per the note, the warp changes position only. Downed cats and cats holding a rat are
            // moved too.
            l.Add(new RuleEntry("rift.cat.warp", "墙缝出现时猫被传送", "传送到墙缝旁边",
                RuleSource.UserSpec,
                "用户 2026-10-26：「墙缝出现后猫应该被传送到墙缝旁边」",
                "只改位置不改状态（倒地 / 抱着鼠的猫同样传送）；落点会绕墙缝试 8 个方向避开障碍"));
            // Printed from MatchRules.RiftCatWarpRadius; the note gives the bounds of a sensible
            // value.
            l.Add(new RuleEntry("rift.cat.warp_radius", "猫传送落点距墙缝的距离", $"{MatchRules.RiftCatWarpRadius}m", RuleSource.Pending,
                "用户只说了「旁边」，未给距离",
                "占位值；太小会站进墙缝里、太大等于没传送"));

            // ---------------- 火箭（items/火箭 + mechanics/character）
            l.Add(new RuleEntry("rocket.count", "火箭数量", $"{MatchRules.RocketCount}", RuleSource.Pending,
                "wiki 仅说火箭「在不同学业等级的地图中的刷新方式有所不同」", "占位值，按 6 座实现"));
            // Worked from these notes: a fresh rocket starts at RocketInitialTimer, and binding
            // removes RocketBindPenalty at once, so 60 − 10 = 50s are left. The remainder survives
            // a rescue, so a second bind at 50s leaves 40s.
            l.Add(new RuleEntry("rocket.timer", "放飞倒计时初始值", $"{MatchRules.RocketInitialTimer}s", RuleSource.UserSpec,
                "用户 2026-10-24：「最开始倒计时 60s」；wiki items/火箭 无倒计时数值", "仅在全新火箭首次绑上时置该值"));
            l.Add(new RuleEntry("rocket.bind.penalty", "绑上瞬间扣减", $"{MatchRules.RocketBindPenalty}s",
                RuleSource.UserSpec, "用户 2026-10-24：「绑上去瞬间减少 10s」",
                "瞬时固定扣减，不受墙缝期燃烧倍率影响；扣到 0 即当帧放飞"));
            // Binding now has a duration, and the note lists what interrupts it and that an
            // interruption clears progress.
            l.Add(new RuleEntry("rocket.bind.duration", "绑上火箭的读条时长", $"{MatchRules.RocketBindDuration}s",
                RuleSource.UserSpec, "用户 2026-10-28：「猫绑火箭需要4s」",
                "按一下 E 启动读条，站住持续增长；走开 / 被砸晕 / 鼠挣脱都会打断（进度清零）。" +
                "在这之前绑定是瞬时的 —— 鼠方唯一的反制是砸晕猫，而砸晕也拦不住已经绑上的那一次"));
            // Its note describes freezing while nobody is bound; the bind entry above then applies
            // its penalty to the remainder.
            l.Add(new RuleEntry("rocket.timer.persist", "救下后倒计时是否保留", "保留（不重置）",
                RuleSource.UserSpec, "用户 2026-10-24：「救下后倒计时保留」",
                "没人绑时冻结；再次绑上接着剩余时间再扣 10s，不回 60s"));
            // The note says both holding E and pressing it repeatedly keep the channel going;
            // leaving stops it.
            l.Add(new RuleEntry("rocket.rescue.time", "救援读条时长", $"{MatchRules.RescueDuration}s",
                RuleSource.UserSpec, "用户 2026-10-24：「在火箭旁连续按 E 3s 可以解救」；wiki 无救援时长",
                "按一下 E 启动读条，站住不动即持续增长（按住 E / 连按 E 均可），离开则停"));
            // The value text is chosen by MatchRules.RescueResetOnLeave: true prints the reset
            // wording, false the keep-progress wording. It is evaluated once, in Build.
            l.Add(new RuleEntry("rocket.rescue.leave", "救援中途离开是否清零",
                MatchRules.RescueResetOnLeave ? "清零" : "保留进度只停读条", RuleSource.Pending,
                "用户未指定中途离开的惩罚",
                "默认保留（与推奶酪一致），回来按 E 接着救；被爪刀命中仍清零"));
            l.Add(new RuleEntry("rocket.rescue.radius", "救援/扶起半径", $"{MatchRules.RescueRadius}m",
                RuleSource.Pending, "wiki 无判定半径", "占位值"));
            // Grab and bind radii are Pending placeholders printed from MatchRules.
            l.Add(new RuleEntry("cat.grab.radius", "抱起倒地鼠判定半径", $"{MatchRules.GrabRadius}m",
                RuleSource.Pending, "wiki 无判定半径", "占位值 MatchRules.GrabRadius"));
            l.Add(new RuleEntry("rocket.bind.radius", "绑上火箭判定半径", $"{MatchRules.BindRadius}m",
                RuleSource.Pending, "wiki 无判定半径", "占位值 MatchRules.BindRadius"));
            // Its note marks Rocket.CooldownLeft as a protocol field only; the 20s cooldown is no
            // longer in effect.
            l.Add(new RuleEntry("rocket.gone", "放飞后火箭是否消失", "消失，整局不可再用",
                RuleSource.UserSpec, "用户 2026-10-24：「放飞老鼠后火箭消失」",
                "原「装置冷却 20s」随之废弃；Rocket.CooldownLeft 仅留作协议字段"));
            // The value text restates the numbers held by the separate struggle entries that
            // follow; it is literal and will not follow them.
            l.Add(new RuleEntry("rocket.struggle", "被绑者挣扎",
                "按 E 累计 5s，每次给火箭随机 +5~10s，可挣扎 2 次",
                RuleSource.UserSpec,
                "items/火箭：「老鼠在火箭上可以挣扎，且其他老鼠可以将其救下」（方向为 wiki 原文，数值 wiki 未给）",
                "用户 2026-10-25 指定数值，覆盖原先的 StruggleSlowFactor 占位倍率"));
            // Per the note, the count resets on each new binding, so a rat rescued and bound again
            // has the full count once more.
            l.Add(new RuleEntry("rocket.struggle.times", "挣扎次数上限", $"{MatchRules.RocketStruggleTimes} 次",
                RuleSource.UserSpec, "用户 2026-10-25：「在火箭上可以挣扎 2 次」",
                "按「被绑一轮」重置：救下再被绑又有 2 次"));
            l.Add(new RuleEntry("rocket.struggle.duration", "单次挣扎读条", $"{MatchRules.RocketStruggleDuration}s",
                RuleSource.UserSpec, "用户 2026-10-25：「每次按 E 5s」",
                "按一下 E 启动，之后自动累加（不必按住）"));
            // The bonus range prints the min and max constants. Its note names a separate random
            // source, _rocketRng.
            l.Add(new RuleEntry("rocket.struggle.bonus", "挣扎给火箭的加时",
                $"{MatchRules.RocketStruggleBonusMin}~{MatchRules.RocketStruggleBonusMax}s 随机", RuleSource.UserSpec,
                "用户 2026-10-25：「随机增加火箭倒计时 5~10s」",
                "独立随机源 _rocketRng，不污染爪刀伤害序列"));

            // Invulnerability covers damage only. Stun, freeze and trap still apply, as the note
            // states.
            l.Add(new RuleEntry("rocket.rescue.invuln", "被救下后的无敌", $"{MatchRules.RescueInvulnDuration}s",
                RuleSource.UserSpec,
                "用户 2026-10-25：「被从火箭上救下来可以获得无敌 8s」",
                "只免伤害（爪刀/冰块/小鞭炮），不免疫眩晕、冰冻、夹住"));
            // This grab struggle and the rocket struggle are separate mechanisms, with separate
            // entries.
            l.Add(new RuleEntry("grab.struggle", "被猫抱起时的挣扎", "按一下 E 加 1%，满 100% 脱离猫爪",
                RuleSource.UserSpec,
                "用户 2026-10-25 完整指定；wiki 里没能找到「被抓后如何挣扎」的规则原文（不臆造出处）",
                "与火箭的「2 次 × 5s 读条、只加时」是两套机制，见 grab.escape.*"));
            l.Add(new RuleEntry("grab.struggle.step", "每次按 E 的挣扎增量", $"{MatchRules.GrabStruggleStepPct}%",
                RuleSource.UserSpec, "用户 2026-10-25：「按一下 E 挣扎 1%」",
                "按下沿结算，按住不算（按住不再产生新的边沿）"));
            // Whole-number percentages: with a step of 1 and a full value of 100, exactly 100
            // presses are needed. Adding 0.01f a hundred times in float accumulates rounding and
            // may fall short of 1.0, which is the case the note guards against.
            l.Add(new RuleEntry("grab.struggle.full", "脱离猫爪所需进度", $"{MatchRules.GrabStruggleFullPct}%",
                RuleSource.UserSpec, "用户 2026-10-25：「直到挣扎 100% 后脱离猫爪」",
                "进度存整数百分比：浮点 += 0.01f 会停在 99.999%"));
            // This invulnerability shares the InvulnLeft field with the rescue one, per the note.
            l.Add(new RuleEntry("grab.escape.invuln", "挣脱猫爪后的无敌", $"{MatchRules.GrabEscapeInvulnDuration}s",
                RuleSource.UserSpec, "用户 2026-10-25：「获得 5s 无敌」",
                "与 rocket.rescue.invuln 共用 InvulnLeft 字段，只免伤害不免控制"));
            // The F1 format prints one decimal, so 1.3 prints as 1.3. Stacked with milk by
            // multiplication, as the note says: 1.3 × 1.15 = 1.495.
            l.Add(new RuleEntry("grab.escape.speed", "挣脱猫爪后的加速", $"8s 内移速 ×{MatchRules.GrabEscapeSpeedMul:F1}",
                RuleSource.UserSpec, "用户 2026-10-25：「8s 的速度 x1.3 效果」",
                "与牛奶 ×1.15 叠乘，不互斥（用户未指定互斥）"));
            l.Add(new RuleEntry("grab.escape.speed.duration", "挣脱加速时长", $"{MatchRules.GrabEscapeSpeedDuration}s",
                RuleSource.UserSpec,
                "用户 2026-10-25：「8s 的速度 x1.3 效果」"));
            // Same constant as the F1 line above, but printed without a format specifier, so its
            // digits follow default float formatting.
            l.Add(new RuleEntry("grab.escape.speed.mul", "挣脱加速倍率", $"{MatchRules.GrabEscapeSpeedMul}x",
                RuleSource.UserSpec, "用户 2026-10-25：「速度 x1.3」"));
            // Per the note, landing tries eight directions around the cat and falls back to
            // ResolveCollision.
            l.Add(new RuleEntry("grab.escape.offset", "挣脱瞬间的落点距离", $"{MatchRules.GrabEscapeOffset}m",
                RuleSource.Pending,
                "wiki 无原文；挣脱后人站在猫身前多远没有规定",
                "落地选点会绕猫试 8 个方向，优先挑不在障碍里的；都不行交给 ResolveCollision 兜底"));
            // Wiki-sourced direction with an unsourced multiplier, as the note states; only the
            // multiplier prints.
            l.Add(new RuleEntry("rocket.rift.accel", "墙缝期燃烧加速", $"{MatchRules.RiftPhaseRocketAccel}x",
                RuleSource.Wiki, "items/火箭：「墙缝期的火箭燃烧速度大幅加快」（倍数未给出）",
                "方向为 wiki 原文，倍数为待确认"));

            // ---------------- 倒地自起（mechanics/hp）
            l.Add(new RuleEntry("rat.selfrescue", "倒地自起", "倒计时结束自动起身",
                RuleSource.Wiki, "mechanics/hp：「进入倒地状态 10s」", "10s 结束后起身；起身后 Hp 归 0（负血虚弱理论）"));
            // The value text branches on SelfRescueHoldTime: zero or less prints the automatic
            // wording, and anything greater prints the hold time with s. A value of 1.5, for
            // example, would print as 1.5s followed by the long-press wording.
            l.Add(new RuleEntry("rat.selfrescue.hold", "倒地自起是否需要按键",
                MatchRules.SelfRescueHoldTime <= 0f ? "无需按键，10s 后自动起身" : $"{MatchRules.SelfRescueHoldTime}s 长按",
                RuleSource.Pending,
                "wiki 只说「进入倒地状态 10s」，未说 10s 到点自动起身还是需要挣扎按键",
                "MatchRules.SelfRescueHoldTime = 0 → 自动起身，对齐 wiki 的字面描述"));

            // ---------------- 经验（mechanics/exp + 经验机制调整规则）
            l.Add(new RuleEntry("exp.split", "鼠方经验均分制", "全队总经验按存活鼠数均分",
                RuleSource.Wiki,
                "mechanics/exp：「鼠方玩家是一个整体，所有鼠所获得的经验最终均会平分至每一个仍未被淘汰的鼠玩家身上」",
                "火箭倒计时归零即判定淘汰，随即参与均分份数变化"));
            // The four cat action rewards are literal +200 strings, each with its own Id, so each
            // can be re-sourced on its own.
            l.Add(new RuleEntry("exp.claw", "爪刀命中经验", "+200", RuleSource.Wiki, "mechanics/exp：猫方基础行为"));
            l.Add(new RuleEntry("exp.knockdown", "击倒老鼠经验", "+200", RuleSource.Wiki, "mechanics/exp：猫方基础行为"));
            l.Add(new RuleEntry("exp.grab", "抓住老鼠经验", "+200", RuleSource.Wiki, "mechanics/exp：猫方基础行为"));
            l.Add(new RuleEntry("exp.bind", "绑上火箭（火箭）经验", "+200", RuleSource.Wiki,
                "mechanics/exp：猫方基础行为"));
            // Release is worth four times a single action: 800 / 200 = 4.
            l.Add(new RuleEntry("exp.eliminate", "放飞老鼠经验", "+800", RuleSource.Wiki,
                "mechanics/exp：猫方基础行为", "→ 放飞完成"));
            // Worked from the note: with a cat rate of 6/s, the rat team gets 4 × 6 = 24/s, split
            // among surviving rats, so 3 survivors get 8/s each. The rate under the cheese phase
            // climbs from 6/s by 1/s per minute and reaches the 15/s cap after 9 minutes.
            l.Add(new RuleEntry("exp.rate", "经验自然增速", "侦查 6/s；奶酪 6/s 起每 1min +1/s 上限 15/s；墙缝 15/s",
                RuleSource.Wiki, "mechanics/exp：各阶段经验自然增长速度（猫）", "鼠方总增速为猫方 4 倍，再按均分制分配"));

            // ---------------- 侦查阶段（fixtures/机械鼠 + items/经验蛋糕 + mechanics/exp）
            l.Add(new RuleEntry("scout.mechmouse", "机械鼠（侦查阶段投放单位）", "准备间可进入，CD 60s",
                RuleSource.Wiki, "mechanics/character 附1：「该技能冷却 60 秒…机器鼠被打爆后，无法获得该技能」",
                "外观/命名按用户设计稿重制"));
            // Cross-linked to scout.conflict, whose Conflict status covers whether these values
            // still apply.
            l.Add(new RuleEntry("scout.expcake.exp", "经验蛋糕经验", "鼠 6000 / 猫击毁 1000", RuleSource.Wiki,
                "items/经验蛋糕 + mechanics/exp：「打机械鼠：+1000」；旧版经验蛋糕鼠方 6000",
                "经验值是否仍在经典模式生效 → 见 scout.conflict"));
            // Printed from MatchRules.MechMouseCooldown, while the 60 seconds in Origin is quoted
            // text.
            l.Add(new RuleEntry("scout.mechmouse.cd", "机械鼠技能冷却", $"{MatchRules.MechMouseCooldown}s", RuleSource.Wiki,
                "mechanics/character 附1：「该技能冷却 60 秒」", "MatchRules.MechMouseCooldown"));
            // The note's 7.9 is 6.4 × 1.23 = 7.872, rounded.
            l.Add(new RuleEntry("scout.mechmouse.move", "机械鼠移速", $"{MatchRules.MechMouseMoveSpeed}m/s",
                RuleSource.Pending, "wiki 无机械鼠移速原文",
                "占位值 MatchRules.MechMouseMoveSpeed = 鼠速 × 1.23（现 6.4 → 7.9），跟着比例走而不是钉死绝对值，否则本体被削后机械鼠相对变强"));
            // An Hp of 1 means any single hit destroys it, per the note.
            l.Add(new RuleEntry("scout.mechmouse.hp", "机械鼠 Hp", $"{MatchRules.MechMouseHp}", RuleSource.Pending,
                "wiki 只写「被打爆」，未给 Hp 数值",
                "MatchRules.MechMouseHp = 1 → 一击即毁，只对齐 wiki 的方向"));
            // Pending（与 scout.conflict 配对）：items/经验蛋糕 原文未给刷新数量，
            // 且该模块本身存在 wiki 对冲（见下一条 Conflict）。占位值显式登记，冲突解除前不定稿
            l.Add(new RuleEntry("scout.expcake.count", "经验蛋糕刷新数", $"{MatchRules.ExpCakeCount}",
                RuleSource.Pending, "items/经验蛋糕 未给刷新数量；且该模块本身存在冲突（见 scout.conflict）",
                "占位值 MatchRules.ExpCakeCount；冲突解除前不定稿"));
            // This is the only entry with RuleSource.Conflict, so it alone makes
            // HasBlockingConflict true. Changing its source or removing it clears that flag, and
            // the summary line's Conflict count drops to zero.
            l.Add(new RuleEntry("scout.conflict", "侦查资源模块", "已暂停定稿",
                RuleSource.Conflict,
                "items/经验蛋糕：「经典模式已不再刷新经验蛋糕」 vs mechanics/exp：「现版本猫咪 3 级拾取第一块经验蛋糕…」",
                "wiki 两处描述互相矛盾。按约束：机制骨架照做（机械鼠→经验蛋糕→回收），" +
                "但经验数值不写入存档/排位，待确认后再定稿"));
            // Wiki-sourced mechanics. Its note leaves the stun duration unresolved, with no
            // separate Pending entry for it.
            l.Add(new RuleEntry("turret", "自动安防炮台（机制对齐 fixtures/斯派克，仅审计追溯用词）",
                "睡眠/惊醒/游荡/抓丢；道具可使其眩晕",
                RuleSource.Wiki,
                "fixtures/斯派克：「斯派克入睡一段时间/有角色经过自身时惊醒…用道具攻击斯派克能令其眩晕」",
                "AI 机制对齐该描述；眩晕时长 wiki 未给 → 待确认"));

            // ---------------- 道具通用（items/ 各页）
            l.Add(new RuleEntry("item.ice.dmg", "冰块伤害", $"{MatchRules.IceDamage}", RuleSource.Wiki,
                "items/冰块：「伤害：25」", "对角色生效；命中时同时挂冰冻"));
            // The value combines two MatchRules fields, lifetime and contact count, in one string.
            l.Add(new RuleEntry("item.ice.patch", "冰块砸地生成冰面", $"{MatchRules.IcePatchLife}s / 接触 {MatchRules.IcePatchMaxContacts} 次消失",
                RuleSource.Wiki,
                "items/冰块：「击中地面等物体时破碎并生成冰面…存在60秒或累计被角色接触5次后消失，击中其它道具时不生成冰面」",
                "命中角色或墙缝时不生成冰面（wiki 原文的三种命中分支必须分开）"));
            // The timeout itself lives in ice.hold.timeout and the drop key in item.drop; both are
            // Pending.
            l.Add(new RuleEntry("item.ice.hold", "冰块手持倒计时", "倒计时结束对持有者造成伤害和冰冻",
                RuleSource.Wiki,
                "items/冰块：「冰块被拿在手中时会倒计时，倒计时结束会对其造成伤害和冰冻，可通过丢弃/喝饮料重置倒计时」",
                "时长 wiki 未给 → ice.hold.timeout 待确认；「丢弃重置」暂未做丢弃键 → 见 item.drop 待确认"));
            // Its note says the blast also hits the thrower.
            l.Add(new RuleEntry("item.firecracker.dmg", "小鞭炮伤害", $"{MatchRules.FirecrackerDamage}",
                RuleSource.Wiki,
                "items/小鞭炮：「伤害：75」", "「对周围造成不分敌我的伤害和爆炸状态」→ 爆炸范围内的自己也算"));
            // Per the note, the fuse starts on lighting, not on throwing.
            l.Add(new RuleEntry("item.firecracker.fuse", "小鞭炮引信", $"{MatchRules.FirecrackerFuse}s",
                RuleSource.Wiki, "items/小鞭炮：「可以使用并点燃，5秒后爆炸」", "先点燃、再投掷（点燃后才开始烧 5s）"));
            // Wiki text only, with no note.
            l.Add(new RuleEntry("item.firecracker.catch", "点燃的鞭炮命中空手角色", "被对方自动拾取，引信继续烧",
                RuleSource.Wiki,
                "items/小鞭炮：「被点燃后可被投掷，命中手中没有道具的角色时会令其自动拾取该鞭炮」"));

            // ---------------- 眩晕 / 滑行（buffs/）
            l.Add(new RuleEntry("buff.stun", "眩晕（冰冻 / 爆炸）", "无法移动、跳跃、交互、使用道具",
                RuleSource.Wiki,
                "buffs/眩晕（别名 冰冻 / 爆炸 / 硬直）：「持续期间，角色无法进行绝大多数行动（包括移动、跳跃、交互、使用技能等）」",
                "时长 wiki 未给 → buff.stun.* 待确认；同源道具的眩晕不叠加"));
            // Per the note, the slide direction is the facing direction; duration and speed are
            // Pending entries further down.
            l.Add(new RuleEntry("buff.slide", "滑行", "不受控位移，仍可投掷与交互",
                RuleSource.Wiki,
                "buffs/滑行：「持续期间，角色不受控制地向指定方向移动，期间无法自主移动、跳跃，但仍可进行投掷和交互」",
                "方向取「面朝方向」（entities/冰面 原文）；时长/速度待确认"));

            // ---------------- 老鼠夹（items/老鼠夹）
            l.Add(new RuleEntry("item.trap", "老鼠夹", "布下后夹住触碰角色，需挣脱解除",
                RuleSource.Wiki,
                "items/老鼠夹：「使用后在原地布下打开的老鼠夹，夹住触碰的角色，使其无法进行大多数操作，需通过挣脱才能解除控制」",
                "「道具·猫」→ 只有猫能捡；挣脱速度与判定半径待确认"));
            // Printed from MatchRules.TrapClawExp; the 400 in Origin is quoted text.
            l.Add(new RuleEntry("item.trap.exp", "老鼠夹经验", $"{MatchRules.TrapClawExp}",
                RuleSource.Wiki,
                "items/老鼠夹：「(猫)命中获得 400 经验」「如果夹住的是老鼠，还会给布下夹子的猫增加经验」"));
            // Direction only; the rates appear as the Pending trap.struggle.cat and
            // trap.struggle.rat.
            l.Add(new RuleEntry("item.trap.struggle", "挣脱差异", "猫快于鼠；猫虚弱时无法挣扎",
                RuleSource.Wiki,
                "items/老鼠夹：「猫咪的挣脱速度要快于老鼠，但猫咪在虚弱时无法挣扎」",
                "具体速度 wiki 未给 → trap.struggle.* 待确认"));
            // Per the note, both TrapId and the trap's CaughtAgentId must be cleared, and clearing
            // only one leaves a different stuck state.
            l.Add(new RuleEntry("item.trap.grab", "被猫抱起时解除老鼠夹", "抱起瞬间清空被夹状态，夹子同时失效（与挣脱同口径）",
                RuleSource.UserSpec,
                "用户 2026-10-26：「被老鼠夹夹住后被猫抓应该脱离老鼠夹」",
                "wiki 只写「需通过挣脱才能解除控制」，未描述被猫带走这种情形；两个方向都必须清" +
                "（`TrapId` 与被夹夹子的 `CaughtAgentId`），漏一个就留下僵局：只清前者 → 夹子永久不再触发；" +
                "只清后者 → 鼠从猫爪挣脱落地后仍被钉住"));

            // ---------------- 隐身饮料 / 牛奶（items/）
            l.Add(new RuleEntry("item.invis", "隐身饮料",
                "饮用后回Hp、解除受伤、获得隐身；落地烟雾可见",
                RuleSource.Wiki,
                "items/隐身饮料：「拾取后储存在饮料栏，饮用后回复Hp并解除受伤，然后获得隐身效果（隐藏绝大部分角色模型，但落地时产生的烟雾仍能被敌方看到）」",
                "持续时长与三条联动比例待确认"));
            // Three rules are packed into one value string; their amounts are the Pending
            // drink.invisible.* entries.
            l.Add(new RuleEntry("item.invis.cut", "隐身的三条缩短规则",
                "救援完成缩短 / 打至虚弱结束（鼠）、缩短（猫）",
                RuleSource.Wiki,
                "items/隐身饮料：「老鼠隐身期间完成火箭救援将减少隐身持续时间，将猫打至虚弱将结束隐身；猫把老鼠打至虚弱将减少隐身持续时间」"));
            // All of its numbers are Pending entries under drink.milk.*.
            l.Add(new RuleEntry("item.milk", "牛奶",
                "回复 Hp、解除受伤、移速与 Hp 恢复提高一段时间",
                RuleSource.Wiki, "items/牛奶：「交互并食用后回复Hp并解除受伤，然后使移速和Hp恢复提高一段时间」",
                "数值全部 wiki 未给 → drink.milk.* 待确认"));
            // Per the note, food goes to the drink slot rather than the held-item slot.
            l.Add(new RuleEntry("item.class", "道具分类", "投掷类（冰块/小鞭炮）/ 手持类（老鼠夹、修理锤）/ 食物类（牛奶/隐身饮料）",
                RuleSource.Wiki,
                "items/* 页面的「类型」字段",
                "食物类进饮料栏，不占手上道具格（WIKI 隐身饮料原文）"));

            // 修理锤（用户 2026-10-25：添加锤子可以砸晕猫）
            l.Add(new RuleEntry("item.hammer", "修理锤（别名锤子）", "手持类常规道具",
                RuleSource.Wiki,
                "items/修理锤：「类型: 手持类常规道具」「别名: 锤子」"));
            // The stun effect is UserSpec while the item itself is Wiki-sourced in the previous
            // entry.
            l.Add(new RuleEntry("item.hammer.stun", "修理锤砸晕目标", "命中即眩晕（时长见 item.hammer.stun.time）",
                RuleSource.UserSpec, "用户 2026-10-25：「添加锤子道具可以砸晕猫」",
                "wiki 的修理锤没有眩晕效果，这条是用户新增"));
            // The ratio is multiplied by 100 and printed with F0, so 0.2 prints as 20.
            l.Add(new RuleEntry("item.hammer.damage", "修理锤伤害", $"目标 MaxHp × {MatchRules.HammerDamageMaxHpRatio * 100f:F0}%",
                RuleSource.UserSpec, "用户 2026-10-25：「并且-20%的血」",
                "按目标 MaxHp 折算，与爪刀同一套百分比口径"));
            // Restriction in both directions: only rats pick it up, and it only affects cats.
            l.Add(new RuleEntry("item.hammer.restrict", "修理锤的阵营限制", "只有鼠能捡，只对猫生效",
                RuleSource.UserSpec, "用户 2026-10-25 只要求「砸晕猫」",
                "反向（猫砸鼠）不在需求内，因此猫不能拾取，与老鼠夹「只有猫能捡」对称"));
            // Wiki-sourced yet unimplemented, as the value says. Its source is Wiki, so it is
            // counted under Wiki, not Pending, in the summary.
            l.Add(new RuleEntry("item.hammer.repair", "修理锤修理墙缝",
                "未实现（wiki 原文：回复墙缝 Hp + 一段时间内减伤 + 可用 3 次）",
                RuleSource.Wiki,
                "items/修理锤：「可修理墙缝，使其回复Hp，且受到的伤害降低一段时间。可以使用3次，使用过程中被打断不会消耗使用次数。」",
                "本轮按用户指令只做「砸晕猫 + 20% 血」，修墙缝用途挂起 —— 不要当成已实现"));

            // ---------------- 待确认的道具 / buff 数值（wiki 未给，全部占位）
            l.Add(new RuleEntry("ice.patch.radius", "冰面半径", $"{MatchRules.IcePatchRadius}m",
                RuleSource.Pending, "wiki 未给冰面半径", "占位值，改了会影响绊人频率"));
            // Pending placeholder; item.ice.hold describes the behaviour this timeout drives.
            l.Add(new RuleEntry("ice.hold.timeout", "冰块手持倒计时时长", $"{MatchRules.IceHoldTimeout}s",
                RuleSource.Pending, "wiki 只写「会倒计时」，没给秒数", "占位值"));
            // Pending because the drop half of the wiki reset rule has no key yet.
            l.Add(new RuleEntry("item.drop", "丢弃道具键", "未实现（只做了「喝饮料重置倒计时」）",
                RuleSource.Pending,
                "wiki：冰块「可通过丢弃/喝饮料重置倒计时」；当前 Q 只负责使用/投掷，没有独立丢弃键",
                "需要补一个丢弃键才能对齐「丢弃重置」"));
            // Explosion radius used for the firecracker area, printed from
            // MatchRules.ExplosionRadius.
            l.Add(new RuleEntry("firecracker.radius", "爆炸半径", $"{MatchRules.ExplosionRadius}m",
                RuleSource.Pending, "wiki 只写「对周围」，未给半径", "占位值"));
            // Pending placeholder; its Origin notes the wiki item has no stun at all.
            l.Add(new RuleEntry("item.hammer.stun.time", "修理锤眩晕时长", $"{MatchRules.HammerStunDuration}s",
                RuleSource.Pending, "wiki 未给锤子的眩晕时长（其页面根本没有眩晕效果）",
                "占位值。改了会直接影响「砸一下够不够队友跑掉」"));
            // The note interpolates ClawRange, so the comparison it prints follows that constant.
            l.Add(new RuleEntry("item.hammer.range", "修理锤挥击距离", $"{MatchRules.HammerRange}m",
                RuleSource.Pending, "wiki 未给近战距离", $"占位值，与爪刀同量级（{MatchRules.ClawRange}m）"));
            // The note interpolates ClawHalfAngle for comparison, so it stays in step with the
            // claw value.
            l.Add(new RuleEntry("item.hammer.angle", "修理锤挥击半角", $"{MatchRules.HammerHalfAngle}°",
                RuleSource.Pending, "wiki 未给挥击扇形",
                $"占位值，比爪刀（{MatchRules.ClawHalfAngle}°）略宽 —— 锤子笨重，判定放宽一点才不至于「贴着砸不中」"));
            // Stun durations for freeze and explosion are separate Pending placeholders.
            l.Add(new RuleEntry("buff.stun.frozen", "冰冻眩晕时长", $"{MatchRules.StunFrozenDuration}s",
                RuleSource.Pending, "buffs/眩晕 未给时长", "占位值"));
            l.Add(new RuleEntry("buff.stun.explosion", "爆炸眩晕时长", $"{MatchRules.StunExplosionDuration}s",
                RuleSource.Pending, "buffs/眩晕 未给时长", "占位值"));
            l.Add(new RuleEntry("buff.slide.time", "滑行时长", $"{MatchRules.SlideDuration}s",
                RuleSource.Pending, "buffs/滑行 未给时长", "占位值"));
            // The note's 7.1 is 6.4 × 1.11 = 7.104, rounded. The rule that slide speed must exceed
            // move speed is stated only in the note.
            l.Add(new RuleEntry("buff.slide.speed", "滑行速度", $"{MatchRules.SlideSpeed}m/s",
                RuleSource.Pending, "buffs/滑行 未给速度",
                "占位值 = 鼠速 × 1.11（现 6.4 → 7.1）。必须高于本体移速，否则踩到冰面反而变慢，与 wiki「不受控制地滑」的直觉相反"));
            l.Add(new RuleEntry("trap.trigger.radius", "老鼠夹触发半径", $"{MatchRules.TrapTriggerRadius}m",
                RuleSource.Pending, "wiki 未给触发范围", "占位值"));
            // Per the note, this distance must exceed trap.trigger.radius above. Nothing here
            // compares the two constants.
            l.Add(new RuleEntry("trap.place.distance", "布夹出手距离", $"{MatchRules.TrapPlaceDistance}m",
                RuleSource.Pending, "wiki 只说「在原地布下」", "必须大于触发半径，否则猫会夹到自己"));
            // Both struggle rates print with a per-second suffix. The wiki only orders them, cat
            // faster than rat.
            l.Add(new RuleEntry("trap.struggle.cat", "猫挣脱速度", $"{MatchRules.TrapStruggleRateCat}/s",
                RuleSource.Pending, "wiki 只给方向「猫快于鼠」", "占位值"));
            l.Add(new RuleEntry("trap.struggle.rat", "鼠挣脱速度", $"{MatchRules.TrapStruggleRateRat}/s",
                RuleSource.Pending, "wiki 只给方向「猫快于鼠」", "占位值"));
            l.Add(new RuleEntry("drink.invisible.time", "隐身持续时长", $"{MatchRules.InvisibilityDuration}s",
                RuleSource.Pending, "wiki 未给时长", "占位值"));
            // Both cut ratios are multiplied by 100 for display, so 0.25 prints as 25%.
            l.Add(new RuleEntry("drink.invisible.rescuecut", "救援完成扣除比例", $"{MatchRules.InvisibilityRescueCut * 100f}%",
                RuleSource.Pending, "wiki 只写「将减少隐身持续时间」", "占位值"));
            l.Add(new RuleEntry("drink.invisible.downcut", "打至虚弱扣除比例", $"{MatchRules.InvisibilityDownCut * 100f}%",
                RuleSource.Pending, "wiki 只写「将减少隐身持续时间」", "占位值"));
            l.Add(new RuleEntry("drink.milk.time", "牛奶增益时长", $"{MatchRules.MilkDuration}s",
                RuleSource.Pending, "wiki 只写「一段时间」", "占位值"));
            // Milk multipliers print with a multiplication suffix; the regen one is noted as not
            // yet wired to any recovery.
            l.Add(new RuleEntry("drink.milk.speed", "牛奶移速倍率", $"{MatchRules.MilkSpeedMul}×",
                RuleSource.Pending, "wiki 只写「移速…提高」", "占位值"));
            l.Add(new RuleEntry("drink.milk.regen", "牛奶 Hp 恢复倍率", $"{MatchRules.MilkRegenMul}×",
                RuleSource.Pending, "wiki 只写「Hp恢复提高」；本项目的 Hp 恢复模型本身还没建（见 rat.downed.move 一带）",
                "占位值，当前未接入任何回复结算"));
            // The value text branches on DrinkHealsToFull: true prints the full-heal wording,
            // false prints the undecided wording.
            l.Add(new RuleEntry("drink.heal", "饮料回复 Hp 的量", MatchRules.DrinkHealsToFull ? "回满" : "未定",
                RuleSource.Pending, "wiki 只写「回复Hp」，未给数值",
                "占位按回满；同时「解除受伤」的受伤状态尚未建模，当前是空操作"));
            // Throw speed and rise are placeholders for the item arc.
            l.Add(new RuleEntry("item.throw.speed", "投掷初速", $"{MatchRules.ItemThrowSpeed}m/s",
                RuleSource.Pending, "wiki 只写「可移动、会受重力影响」", "占位值"));
            l.Add(new RuleEntry("item.throw.rise", "投掷上扬初速", $"{MatchRules.ItemThrowRise}m/s",
                RuleSource.Pending, "wiki 未给", "占位值，决定抛物线能飞多远"));
            // Hit and pickup radii are Pending placeholders printed from MatchRules.
            l.Add(new RuleEntry("item.hit.radius", "投掷命中角色半径", $"{MatchRules.ItemHitRadius}m",
                RuleSource.Pending, "wiki 未给", "占位值"));
            l.Add(new RuleEntry("item.pickup.radius", "道具拾取半径", $"{MatchRules.ItemPickupRadius}m",
                RuleSource.Pending, "wiki 未给", "占位值"));

            // The per-item counts add up to the stated total: 4 + 4 + 2 + 1 + 2 + 3 = 16. Both are
            // literal, so changing one count requires updating the total by hand.
            l.Add(new RuleEntry("map.itemspots", "道具刷新点布局",
                "16 个：冰块 4 / 小鞭炮 4 / 老鼠夹 2 / 隐身饮料 1 / 牛奶 2 / 修理锤 3",
                RuleSource.UserSpec, "地图布局（与障碍物同性质，纯几何不改平衡）；wiki 只在老鼠夹页提过「每个房间最多 2 个」",
                "MatchMap.CreateBlockout 里逐点登记；2026-10-25 改为四房间布局后重排，并按 wiki 复核「每个房间的老鼠夹 ≤ 2」"));

            // Art and UI entries hold fixed text and read no constants.
            l.Add(new RuleEntry("art.item", "道具外观", "赛博化材质，机制术语全部保留 wiki 原名",
                RuleSource.UserSpec, "用户设计稿（术语红线 + 美术赛博化）", "冰块/小鞭炮/老鼠夹/隐身饮料/牛奶 名字不改"));
            l.Add(new RuleEntry("art.cheese", "奶酪外观", "楔形+圆孔结构不变，仅换材质/发光",
                RuleSource.UserSpec, "用户设计稿（硬性约束 3）", "赛博合成凝胶、半透明琥珀底、洋红+电光青电路纹"));
            l.Add(new RuleEntry("art.rift.name", "墙缝命名", "保留「墙缝」原名",
                RuleSource.UserSpec, "用户设计稿（硬性约束 4）", "仅美术赛博化"));
            l.Add(new RuleEntry("art.palette", "主色调", "洋红 #FF2E88 + 电光青 #22F0FF",
                RuleSource.UserSpec, "用户设计稿（美术风格）"));
            l.Add(new RuleEntry("ui.style", "UI 风格", "硬核全息面板；禁用 Liquid Glass",
                RuleSource.UserSpec, "用户设计稿（硬性约束 8）", "UGUI 实现，不使用背景模糊"));
            // Literal text like the other art and UI entries, so the report shows it unchanged.
            l.Add(new RuleEntry("ip.names", "版权红线", "禁 Tom/Jerry/斯派克/泰克",
                RuleSource.UserSpec, "用户设计稿（硬性约束 1、2）", "仅用「猫」「鼠」等通用种属名"));

            // Returns the freshly built list. Entries stores it in _entries, so every later read
            // shares this one instance.
            return l;
        }
    }
}
