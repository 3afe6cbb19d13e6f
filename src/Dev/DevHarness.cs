/*
 * Runs developer test commands from a text file against the player's planet factory, and appends
 * each command and its result to an output file and the game log. Init picks the folder and
 * creates the command file. Tick rereads the file at most once per unscaled second and, only when
 * its content has changed, passes each non-blank line not starting with # to Execute, which
 * dispatches on the first word to a handler that returns a report. Static fields carry results
 * from one command to another: bpcopy fills the blueprint buffer that bppaste, bpinfo and bpstrip
 * use, e2e saves ids for e2echeck, and stress records hosts and a baseline for stresscheck.
 * Shutdown clears the command path, which stops Tick.
 */
using BepInEx.Configuration;
using DispenserEverywhere.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace DispenserEverywhere.Dev
{
    /// <summary>
    /// DEV ONLY —— 开发期调试命令通道。
    ///
    /// 用法：开游戏、进存档后，往插件目录（或 DevDir 配置的目录）下的 devcmd.txt
    /// 里写命令，mod 每秒轮询，文件内容变化时逐行执行，并把结果追加到 devout.txt。
    ///
    /// 命令：
    ///   help
    ///   player                              玩家位置/行星/工厂
    ///   near [r=30]                          附近实体（它们是什么）
    ///   find <keyword>                       按名字搜物品 id
    ///   spawn <itemId> [dist=14] [recipeId]  在玩家前方造一个物品实体（装配器可顺带设配方）
    ///   recipe <entityId> <recipeId>          给装配器设配方
    ///   attach <hostEntityId> [dispenser=2107]  给实体下方建一个配送器预建造并立刻实体化
    ///   state <entityId>                      打印实体详情（宿主 / storage 状态 / 装配器配方）
    ///   picktest <host> <itemId> <count>      单独跑一次 PickFromStorage 包装
    ///   inserttest <host> <itemId> <count> [inc] 单独跑一次 InsertIntoStorage 包装
    ///   setproduced <host> <itemId> <count>   把装配器这种产物的已产出设为指定值（模拟制造台产物）
    ///   setserved <host> <itemId> <count>     把装配器这种原料的已消耗设为指定值（模拟储物仓进账）
    ///   del <entityId>                        删除实体（连带组件）
    ///   deliveron                             打开玩家配送件（litdelivery）并强制 unlocked/enable
    ///   hostkinds                             当前允许制造台/战场分析/大矿机作为宿主的开关状态
    ///   give <itemId> <count>                 给玩家背包发物品
    ///   asmtypes                              枚举全部装配器族/采集/基站预制体的类型信息
    ///   simplace <hostEntityId> [dispenserItemId=2107]  用真实 BuildTool_Addon 全流程模拟鼠标放置
    ///   prefab <itemId>                       打印一个物品预制体的几何参数（碰撞体、AddonAreaPose）
    ///   patched                               打印当前对哪些方法挂了 Harmony 补丁（及数量）
    ///   raytest <hostEntityId>                当前视线命中了什么，以及 FindTargetEntity 的结果
    ///   setenergy <dispenserEntityId> <amount>   给配送器充能（自动配送有能耗门槛）
    ///   setcouriers <dispenserEntityId> <count>  给配送器补供快递机（IdleCourierCount）
    ///   setdisp <disp> <filter> <storageMode 0/1/2> [autoReplenish 0/1]
    ///   disps                                 列出全部配送器及其关键状态
    ///   refresh                               立刻强制刷新配送器配对
    ///   setstation <hostEntityId> <itemId> <count>   预填物流站 storage[0]
    ///   setmined <hostEntityId> <itemId> <count>     设置大矿机暂存产物状态
    ///   station <hostEntityId>                       打印物流站多槽位状态
    ///   e2e [produced=300]                    一键搭一套最小子网并触发端到端供给
    ///   e2echeck                              打印当前配送器/宿主/储物仓状态（验收）
    ///   pbpair <hostItemId> [order hd|dh] [dispenser=2107]  模拟蓝图粘贴的双预建造 + 建造顺序
    ///   linkfix <dispenserEntityId>            手动执行配送器连接修复
    ///   bptest [normal|battle|asEntity]        蓝图补丁逻辑单测（无需放置）
    ///   stress <hosts=6> [producedEach=100] [filterItem=1101]  多配送器压力搭建
    ///   stresscheck                            压力网验收（实收/在途/守恒）
    ///   inspect <objId>                        模拟左键检视某实体，走游戏自己的 OnPlayerInspecteeChange 报告给开了哪些窗口
    ///   guess <dispenserEntityId>              模拟界面的「猜」按钮（走 DispenserComponent.GuessFilter）
    ///   guessbtn <dispenserEntityId>           走 UIDispenserWindow.OnGuessFilterButtonClick 这条真实 UI 路径
    ///   mdinfo [dispenserEntityId]             MultipleDelivery 桥接可用性 + 侧表数据
    ///   recipes [type=-1] [limit=60]           按配方类型列配方 id（找"制造台的制造配方"用）
    ///   recipeinfo <recipeId>                  打印配方 Items/Type/TimeSpend
    ///   bpcopy <hostEntityId> [all|disp]       把宿主+挂载的配送器复制进蓝图缓冲（bpcopy 缓冲）
    ///   bppaste [dist=20] [aimHostId]          用缓冲的蓝图再粘贴，看宿主/配送器预览与条件
    ///   bpinfo                                 打印缓冲蓝图的布局（物品/偏移/inputObj）
    ///   bpstrip                                清空缓冲蓝图里配送器的 inputObj（模拟"无宿主"蓝图）
    ///   hdisp info|add|remove|sync <hostEntityId>（或 hdisp all）  隐藏配送器查看/补建/删除/同步
    ///   modelcfg list                              列出放置覆盖
    ///   modelcfg <protoId> <h> <yaw> [localX localY localZ]  设置该 protoId 的放置覆盖
    ///   modelcfg reset                             恢复内置覆盖
    ///   tpto <entityId> [distance=12]             把玩家瞬移到实体附近（看模型）
    ///   savegame <name> / loadgame <name>          存档/读档
    ///   uirecipe <hostEntityId> <recipeId>          用装配器窗口按钮回调设置配方
    ///   techlist [page]                            列出科技
    ///   techinfo <techId>                          打印科技详情与状态
    ///   techstate [techId]                         打印科技历史与配送相关数值
    ///   techui [techId]                            打开科技树并查看节点
    ///   techqueue [techId]                         尝试把科技加入研究队列
    ///   techhash [amount]                          给当前研究加哈希
    /// </summary>
    internal static class DevHarness
    {
        /// <summary>
        /// Compared against Time.unscaledTime, so the file keeps being polled once a second even
        /// when the game's time scale is zero or changed.
        /// </summary>
        private const float PollIntervalSeconds = 1.0f;

        /// <summary>
        /// Folder holding devcmd.txt and devout.txt: the DevDir config value, or the folder of the
        /// plugin assembly when that value is empty.
        /// </summary>
        private static string _dir;
        /// <summary>
        /// Full path of devcmd.txt. It stays null if Init returns early or throws before assigning
        /// it, and Shutdown sets it back to null; Tick does nothing while it is null.
        /// </summary>
        private static string _cmdPath;
        private static string _outPath;
        /// <summary>
        /// Unscaled time before which Tick returns at once; each accepted poll moves it one
        /// PollIntervalSeconds ahead.
        /// </summary>
        private static float _nextPoll;
        /// <summary>
        /// Length plus string hash of the last content that was run. Tick runs the file only when
        /// this differs, so to rerun the same commands the content must change, for example by
        /// editing a # line, which alters the signature but is itself skipped.
        /// </summary>
        private static string _lastSignature;
        /// <summary>
        /// Blueprint captured by bpcopy and normalized there; bppaste, bpinfo, bpstrip and
        /// FindHostPreviewIndex read it, and bpstrip edits it in place. Null until the first
        /// successful bpcopy, then kept across polls until the next one replaces it.
        /// </summary>
        private static BlueprintData _bpCopied;
        /// <summary>
        /// Entity id of the storage building spawned by the last stress run, 0 when spawning it
        /// failed.
        /// </summary>
        private static int _stressStorage;
        /// <summary>
        /// Entity id of the dispenser attached to that storage; it stays 0 when the storage or the
        /// attachment failed, and only a positive value is configured as the demand end.
        /// </summary>
        private static int _stressDemand;
        /// <summary>
        /// Moment the last stress setup finished; stresscheck treats the default value as "stress
        /// never ran" and reports elapsed seconds from this time.
        /// </summary>
        private static DateTime _stressStart;
        private static int _stressProducedEach;
        private static int _stressFilter;
        /// <summary>
        /// Set by the first stress run and never cleared in this class, so the baseline below is
        /// measured only once while the class stays loaded.
        /// </summary>
        private static bool _stressHasBaseline;
        /// <summary>
        /// Total count of the stress item in the storages of all demand-mode dispensers just before
        /// the first stress run; stresscheck subtracts it so items already stored are not counted
        /// as delivered.
        /// </summary>
        private static long _stressBaselineStore;
        /// <summary>
        /// Items injected by all stress runs so far: each run adds the count of hosts it built times
        /// producedEach. Example: stress 6 100 followed by stress 4 50 gives 600 + 200 = 800.
        /// </summary>
        private static long _stressAccumulated;

        internal static void Init()
        {
            // Any failure here, for example a folder that cannot be created, is logged as a
            // warning and leaves the channel off, because _cmdPath is assigned only after the
            // folder exists.
            try
            {
                _dir = ModConfig.DevDir.Value;
                if (string.IsNullOrEmpty(_dir))
                    _dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                // When both the config value and the assembly folder are empty, _cmdPath stays
                // null, so the channel stays off without any message.
                if (string.IsNullOrEmpty(_dir))
                    return;
                Directory.CreateDirectory(_dir);
                _cmdPath = Path.Combine(_dir, "devcmd.txt");
                _outPath = Path.Combine(_dir, "devout.txt");
                // The command file is created only when absent, holding just a comment line. An
                // existing file keeps its content, and Tick runs it on the first poll because
                // _lastSignature starts out null.
                if (!File.Exists(_cmdPath))
                    File.WriteAllText(_cmdPath, "# DispenserEverywhere 开发命令（每秒轮询）\n");
                Core.Log.Info("[Dev] 命令通道就绪：" + _cmdPath);
            }
            catch (Exception e)
            {
                Core.Log.Warn("[Dev] 命令通道初始化失败：" + e.Message);
            }
        }

        internal static void Shutdown()
        {
            // Only the command path is cleared; the output path, signature, blueprint buffer and
            // stress state all stay, and Tick stops at its first check.
            _cmdPath = null;
        }

        internal static void Tick()
        {
            if (_cmdPath == null)
                return;
            // The next poll time is set before any file access, so a failed or skipped read waits
            // a full interval before the next attempt.
            if (Time.unscaledTime < _nextPoll)
                return;
            _nextPoll = Time.unscaledTime + PollIntervalSeconds;

            string content;
            try
            {
                if (!File.Exists(_cmdPath))
                    return;
                // FileShare.ReadWrite and Delete let an editor keep the file open or replace it
                // while it is read. Any IO error abandons this poll without touching
                // _lastSignature, so the same content is tried again a second later.
                using (var fs = new FileStream(_cmdPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    content = sr.ReadToEnd();
            }
            catch { return; }
            // An empty file is ignored without updating the signature. Content that was run, then
            // emptied, then written back unchanged still matches the old signature and is not run
            // again.
            if (string.IsNullOrEmpty(content))
                return;

            // Example: the content "help" plus a newline gives "5|" followed by that string's hash
            // code; any edit that changes the length or the hash makes the signature differ.
            string signature = content.Length + "|" + content.GetHashCode();
            if (signature == _lastSignature)
                return; // 文件没变就不重复执行
            // The signature is stored before running, so each version of the file runs once even
            // if its commands throw.
            _lastSignature = signature;

            var sb = new StringBuilder();
            try
            {
                sb.AppendLine("== " + DateTime.Now.ToString("HH:mm:ss") + " 执行 devcmd ==");
                // Windows line endings are normalized before splitting; the Trim below also strips
                // stray carriage returns or tabs around each command.
                foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
                {
                    var line = raw.Trim();
                    // Blank lines and lines starting with # are skipped, so a fresh file holding
                    // only its header comment yields just the timestamp line in the output.
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    string result;
                    // Each line runs in its own try, so a parse error, such as int.Parse on a
                    // missing or non-numeric argument, becomes an EXCEPTION result and the
                    // following lines still run.
                    try { result = Execute(line); }
                    catch (Exception e) { result = "EXCEPTION: " + e; }
                    sb.AppendLine("> " + line);
                    sb.AppendLine(result);
                    Core.Log.Info("[Dev] > " + line);
                    // Multi-line results are logged line by line, each continuation line getting
                    // the same [Dev] prefix.
                    Core.Log.Info("[Dev] " + result.Replace("\n", "\n[Dev] "));
                }
            }
            finally
            {
                // The finally writes whatever was gathered even if the loop itself throws. The
                // output file is only appended to here, never truncated, and a failed write is
                // dropped silently.
                try { File.AppendAllText(_outPath, sb.ToString(), Encoding.UTF8); } catch { }
            }
        }

        // -------------------------------------------------------------- 执行

        private static PlanetFactory Factory(out PlanetData planet)
        {
            planet = GameMain.mainPlayer != null ? GameMain.mainPlayer.planetData : null;
            return planet?.factory;
        }

        private static string Execute(string line)
        {
            // Tick only passes trimmed, non-empty lines, so parts has at least one element. Only
            // the command word is lower-cased; handlers receive the whole array with the command
            // at index 0, so parts[1] is the first argument.
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = parts[0].ToLowerInvariant();
            switch (cmd)
            {
                case "help":
                    return Help();
                case "player":
                    return CmdPlayer();
                case "near":
                    return CmdNear(parts);
                case "find":
                    return CmdFind(parts);
                case "spawn":
                    return CmdSpawn(parts);
                case "recipe":
                    return CmdRecipe(parts);
                case "hdisp":
                    return CmdHiddenDispenser(parts);
                case "modelcfg":
                    return CmdModelCfg(parts);
                case "tpto":
                    return CmdTpTo(parts);
                case "savegame":
                    return CmdSaveGame(parts);
                case "loadgame":
                    return CmdLoadGame(parts);
                case "uirecipe":
                    return CmdUiRecipe(parts);
                case "attach":
                    return CmdAttach(parts);
                case "state":
                    return CmdState(parts);
                case "picktest":
                    return CmdPickTest(parts);
                case "inserttest":
                    return CmdInsertTest(parts);
                case "setproduced":
                    return CmdSetProduced(parts);
                case "setserved":
                    return CmdSetServed(parts);
                case "del":
                    return CmdDelete(parts);
                case "deliveron":
                    return CmdDeliverOn();
                case "give":
                    return CmdGive(parts);
                case "asmtypes":
                    return CmdAsmTypes();
                case "simplace":
                    return CmdSimPlace(parts);
                case "prefab":
                    return CmdPrefab(parts);
                case "patched":
                    return CmdPatched();
                case "raytest":
                    return CmdRayTest(parts);
                case "setenergy":
                    return CmdSetEnergy(parts);
                case "setcouriers":
                    return CmdSetCouriers(parts);
                case "e2e":
                    return CmdE2E(parts);
                case "e2echeck":
                    return CmdE2ECheck();
                case "setstation":
                    return CmdSetStation(parts);
                case "setmined":
                    return CmdSetMined(parts);
                case "station":
                    return CmdStation(parts);
                case "pbpair":
                    return CmdPbPair(parts);
                case "linkfix":
                    return CmdLinkFix(parts);
                case "bptest":
                    return CmdBpTest(parts);
                case "stress":
                    return CmdStress(parts);
                case "stresscheck":
                    return CmdStressCheck();
                case "inspect":
                    return CmdInspect(parts);
                case "guess":
                    return CmdGuess(parts);
                case "guessbtn":
                    return CmdGuessButton(parts);
                case "mdinfo":
                    return CmdMdInfo(parts);
                case "recipes":
                    return CmdRecipes(parts);
                case "recipeinfo":
                    return CmdRecipeInfo(parts);
                case "bpcopy":
                    return CmdBpCopy(parts);
                case "bppaste":
                    return CmdBpPaste(parts);
                case "bpinfo":
                    // bpinfo only prints the buffer filled by bpcopy and changes nothing.
                    return _bpCopied != null ? DescribeBlueprint(_bpCopied) : "无已复制蓝图";
                case "bpstrip":
                    return CmdBpStrip();
                case "hostkinds":
                    // The config entries are read at call time, so a changed setting shows on the
                    // next run without a restart.
                    return "Assembler 允许=" + ModConfig.AllowAssembler.Value
                        + " BattleBase 允许=" + ModConfig.AllowBattleBase.Value
                        + " BigMiner 允许=" + ModConfig.AllowBigMiner.Value
                        + " Supply=" + ModConfig.EnableSupply.Value
                        + " Demand=" + ModConfig.EnableDemand.Value;
                case "setdisp":
                    return CmdSetDispenser(parts);
                case "disps":
                    return CmdDispensers();
                case "refresh":
                    return CmdRefresh();
                case "techlist":
                    return CmdTechList(parts);
                case "techinfo":
                    return CmdTechInfo(parts);
                case "techstate":
                    return CmdTechState(parts);
                case "techui":
                    return CmdTechUi(parts);
                case "techqueue":
                    return CmdTechQueue(parts);
                case "techhash":
                    return CmdTechHash(parts);
                default:
                    return "未知命令：" + cmd + "（输入 help 查看）";
            }
        }

        private static string Help()
        {
            // Fixed text built without touching game state, so help works before a save is loaded.
            return
                "player | near [r] | find <关键字> | spawn <itemId> [dist] [recipeId] | recipe <entity> <recipeId>\n" +
                "attach <hostEntityId> [dispenser=2107] | state <entityId> | picktest <host> <item> <count>\n" +
                "inserttest <host> <item> <count> [inc] | setproduced <host> <item> <count> | setserved <host> <item> <count>\n" +
                "del <entityId> | deliveron | hostkinds | give <itemId> <count> | asmtypes\n" +
                "setdisp <dispenserEntityId> <filter> <storageMode 0/1/2> [autoReplenish] | disps | refresh\n" +
                "setenergy <dispenserEntityId> <amount> | setcouriers <dispenserEntityId> <count> | prefab <itemId> | patched | raytest <host>\n" +
                "pbpair <hostItemId> [hd|dh] [dispenser=2107] ← 模拟蓝图粘贴的双预建造 + 建造顺序；linkfix <dispenserEntityId>\n" +
                "bptest [normal|battle|asEntity] ← 蓝图补丁逻辑单测\n" +
                "stress <hosts=6> [producedEach=100] [filterItem=1101] | stresscheck ← 多配送器压测\n" +
                "inspect <objId>（模拟左键检视，报告窗口）| guess <dispenserEntityId> | guessbtn <dispenserEntityId>\n" +
                "mdinfo [dispenserEntityId]（MultipleDelivery 桥接与 6 格筛选状态）\n" +
                "recipes [type] [limit]（按配方类型列 id）| recipeinfo <recipeId>\n" +
                "e2e [produced]  ← 一键端到端（制造台供给 → 储物仓需求）；e2echeck 查看结果\n" +
                "simplace <hostEntityId> [dispenser=2107]  ← 模拟鼠标放置（走 BuildTool_Addon 全流程，验证放置补丁）";
        }

        private static string CmdTechList(string[] parts)
        {
            // Without an argument page is -1, which lists every tech; a non-numeric page throws
            // and Tick reports the exception.
            int page = parts.Length > 1 ? int.Parse(parts[1]) : -1;
            var sb = new StringBuilder();
            var techs = LDB.techs != null ? LDB.techs.dataArray : null;
            if (techs == null)
                return "LDB.techs 未加载";
            sb.AppendLine("tech count=" + techs.Length);
            // i is the position in dataArray, not the tech id. Null slots are checked before the
            // page filter, so they are printed even when a page is given.
            for (int i = 0; i < techs.Length; i++)
            {
                var t = techs[i];
                if (t == null)
                {
                    sb.AppendLine("[" + i + "] null");
                    continue;
                }
                if (page >= 0 && t.page != page)
                    continue;
                sb.AppendLine("[" + i + "] id=" + t.ID + " page=" + t.page + " lv=" + t.Level + "/" + t.MaxLevel
                    + " pos=" + t.Position.ToString("F1") + " pub=" + t.Published + " lab=" + t.IsLabTech
                    + " name=" + t.Name + " nameTr=" + t.name
                    + " items=" + JoinInts(t.Items) + " pts=" + JoinInts(t.ItemPoints) + " hash=" + t.HashNeeded
                    + " fn=" + JoinInts(t.UnlockFunctions) + " val=" + JoinDoubles(t.UnlockValues)
                    + " pre=" + JoinInts(t.PreTechs) + " imp=" + JoinInts(t.PreTechsImplicit)
                    + " recipes=" + JoinInts(t.UnlockRecipes) + " icon=" + t.IconPath + " tag=" + t.IconTag);
            }
            return sb.ToString();
        }

        private static string CmdTechInfo(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：techinfo <techId>";
            int id = int.Parse(parts[1]);
            // Select gives null for an unknown id, which is reported instead of printing details.
            var tech = LDB.techs.Select(id);
            if (tech == null)
                return "科技不存在：" + id;
            // When history is absent or has no entry for this id, a default TechState is printed,
            // so its fields show zero or False and by themselves cannot tell a missing entry from
            // a locked tech.
            TechState state = GameMain.history != null && GameMain.history.techStates.ContainsKey(id)
                ? GameMain.history.techStates[id]
                : default(TechState);
            var sb = new StringBuilder();
            sb.AppendLine("id=" + tech.ID + " name=" + tech.Name + " nameTr=" + tech.name + " sid=" + tech.SID + " sidTr=" + tech.sid);
            sb.AppendLine("desc=" + tech.Desc);
            sb.AppendLine("descTr=" + tech.description);
            sb.AppendLine("conclusion=" + tech.Conclusion);
            sb.AppendLine("pub=" + tech.Published + " lab=" + tech.IsLabTech + " hidden=" + tech.IsHiddenTech
                + " obsolete=" + tech.IsObsolete + " page=" + tech.page);
            sb.AppendLine("level=" + tech.Level + " max=" + tech.MaxLevel + " coef=" + tech.LevelCoef1 + "," + tech.LevelCoef2
                + " hash=" + tech.HashNeeded);
            sb.AppendLine("position=" + tech.Position.ToString("F3") + " iconPath=" + tech.IconPath + " iconTag=" + tech.IconTag
                + " iconTagString=" + tech.iconTagString + " iconNameTagString=" + tech.iconNameTagString);
            var icon = tech.iconSprite;
            sb.AppendLine("iconSprite=" + (icon != null ? icon.name + " rect=" + icon.rect : "null"));
            sb.AppendLine("items=" + JoinInts(tech.Items) + " points=" + JoinInts(tech.ItemPoints));
            sb.AppendLine("pre=" + JoinInts(tech.PreTechs) + " implicit=" + JoinInts(tech.PreTechsImplicit)
                + " preMax=" + tech.PreTechsMax + " preItem=" + JoinInts(tech.PreItem));
            sb.AppendLine("unlockRecipes=" + JoinInts(tech.UnlockRecipes) + " addItems=" + JoinInts(tech.AddItems)
                + " addCounts=" + JoinInts(tech.AddItemCounts));
            sb.AppendLine("functions=" + JoinInts(tech.UnlockFunctions) + " values=" + JoinDoubles(tech.UnlockValues));
            sb.AppendLine("propertyOverrideItems=" + JoinInts(tech.PropertyOverrideItems) + " counts=" + JoinInts(tech.PropertyItemCounts));
            // UnlockFunctionText writes into a fresh builder; its line breaks become " | " so the
            // text stays on one output line.
            sb.AppendLine("unlockText=" + tech.UnlockFunctionText(new StringBuilder()).Replace("\r\n", " | ").Replace("\n", " | "));
            sb.AppendLine("preTechArray=" + ArrayIds(tech.preTechArray) + " postTechArray=" + ArrayIds(tech.postTechArray)
                + " itemArray=" + ArrayIds(tech.itemArray) + " unlockRecipeArray=" + ArrayIds(tech.unlockRecipeArray));
            sb.AppendLine("state: unlocked=" + state.unlocked + " cur=" + state.curLevel + "/" + state.maxLevel
                + " hash=" + state.hashUploaded + "/" + state.hashNeeded + " uPointPerHash=" + state.uPointPerHash);
            return sb.ToString();
        }

        private static string CmdTechState(string[] parts)
        {
            var history = GameMain.history;
            if (history == null)
                return "无 history";
            var sb = new StringBuilder();
            // history is non-null past the check above, so the first field always prints True; the
            // techStates count prints -1 when that dictionary is null.
            sb.AppendLine("history diff=" + (history != null)
                + " techStates=" + (history.techStates != null ? history.techStates.Count : -1)
                + " currentTech=" + history.currentTech + " techQueue=" + JoinInts(history.techQueue));
            sb.AppendLine("logisticCourierSpeed=" + history.logisticCourierSpeed.ToString("R")
                + " scale=" + history.logisticCourierSpeedScale.ToString("R")
                + " modified=" + history.logisticCourierSpeedModified.ToString("R")
                + " carries=" + history.logisticCourierCarries
                + " maxAngle=" + history.dispenserDeliveryMaxAngle);
            // With an argument, the full techinfo report is appended with its continuation lines
            // indented. The id is parsed here first, so a bad id throws before techinfo runs.
            if (parts.Length > 1)
            {
                int id = int.Parse(parts[1]);
                sb.AppendLine("tech " + id + ": " + CmdTechInfo(parts).Replace("\n", "\n  "));
            }
            return sb.ToString();
        }

        private static string CmdTechUi(string[] parts)
        {
            // Needs the in-game UI; when UIRoot or uiGame is not available, or uiGame has no tech
            // tree, only the not-ready message comes back.
            var ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (ui == null || ui.techTree == null)
                return "UIGame/techTree 未就绪";
            var tree = ui.techTree;
            // The tech tree is opened only if it is closed, and is left open afterwards.
            if (!tree.active)
                ui.OpenTechTree();
            // Without an argument the id registered by FlightControlTech is used. Only ids above
            // 2000 are passed to SelectTech, while any positive id is still looked up in
            // tree.nodes below.
            int id = parts.Length > 1 ? int.Parse(parts[1]) : FlightControlTech.RegisteredId;
            if (id > 2000)
                tree.SelectTech(id);
            var sb = new StringBuilder();
            sb.AppendLine("active=" + tree.active + " page=" + tree.page + " nodes=" + tree.nodes.Count
                + " selected=" + (tree.selected != null ? tree.selected.techProto.ID.ToString() : "null")
                + " graph1=" + tree.graphGroup1.anchoredPosition.ToString("F1"));
            // An id with no entry in tree.nodes prints NOT FOUND, whether or not LDB knows the
            // tech.
            if (id > 0 && tree.nodes.TryGetValue(id, out UITechNode node))
            {
                var sprite = node.techIcon != null ? node.techIcon.sprite : null;
                sb.AppendLine("node id=" + node.techProto.ID + " title=" + node.titleText.text + " title2=" + node.titleText2.text
                    + " desc=" + node.techDescText.text.Replace("\n", " | ") + " unlock=" + node.unlockText.text
                    + " icon=" + (sprite != null ? sprite.name : "null")
                    + " panelPos=" + node.panelRect.anchoredPosition.ToString("F1"));
            }
            else
            {
                sb.AppendLine("node " + id + " NOT FOUND in tree.nodes");
            }
            return sb.ToString();
        }

        private static string CmdTechQueue(string[] parts)
        {
            var history = GameMain.history;
            if (history == null)
                return "无 history";
            int id = parts.Length > 1 ? int.Parse(parts[1]) : FlightControlTech.RegisteredId;
            // Both checks are read before enqueuing, so the report shows the conditions that
            // decided the enqueue, while currentTech and techQueue are read afterwards and show
            // its effect.
            bool canEnqueue = history.CanEnqueueTech(id);
            bool preUnlocked = history.PreTechUnlocked(id);
            if (canEnqueue)
                history.EnqueueTech(id);
            return "tech=" + id + " registered=" + (LDB.techs.Select(id) != null)
                + " preUnlocked=" + preUnlocked + " canEnqueue=" + canEnqueue
                + " currentTech=" + history.currentTech + " techQueue=" + JoinInts(history.techQueue)
                + " state=" + DescribeTechState(history, id);
        }

        private static string CmdTechHash(string[] parts)
        {
            var history = GameMain.history;
            if (history == null)
                return "无 history";
            // A missing amount means 0, which only reports state; long.Parse accepts amounts
            // beyond int range.
            long amount = parts.Length > 1 ? long.Parse(parts[1]) : 0L;
            // currentTech is captured before hash is added, so if the hash finishes that tech the
            // report shows the old id and its updated state next to the new current tech.
            int current = history.currentTech;
            if (amount > 0L)
                history.AddTechHash(amount);
            return "currentTech=" + current + " added=" + amount + " nowCurrent=" + history.currentTech
                + " state=" + DescribeTechState(history, current)
                + " courierSpeed=" + history.logisticCourierSpeedModified.ToString("R")
                + " scale=" + history.logisticCourierSpeedScale.ToString("R");
        }

        private static string DescribeTechState(GameHistoryData history, int id)
        {
            // Returns "missing" rather than a default state when the tech has no entry.
            if (!history.techStates.TryGetValue(id, out TechState state))
                return "missing";
            return "unlocked=" + state.unlocked + " cur=" + state.curLevel + "/" + state.maxLevel
                + " hash=" + state.hashUploaded + "/" + state.hashNeeded;
        }

        private static string JoinDoubles(double[] arr)
        {
            // Uses the "R" format so each value prints at full precision; the result is
            // comma-separated without brackets, unlike JoinInts and ArrayIds, and a null array
            // prints "null".
            if (arr == null) return "null";
            var items = new string[arr.Length];
            for (int i = 0; i < arr.Length; i++)
                items[i] = arr[i].ToString("R");
            return string.Join(",", items);
        }

        private static string ArrayIds<T>(T[] arr) where T : Proto
        {
            // Prints the ID of each proto inside brackets, with "null" for null elements; for
            // example protos with ids 5 and 7 followed by a null give [5,7,null].
            if (arr == null) return "null";
            var items = new string[arr.Length];
            for (int i = 0; i < arr.Length; i++)
                items[i] = arr[i] != null ? arr[i].ID.ToString() : "null";
            return "[" + string.Join(",", items) + "]";
        }

        private static string CmdPlayer()
        {
            // Planet id -1 and radius 0 are printed when the player has no planet; factory=False
            // means the planet has no factory object.
            var p = GameMain.mainPlayer;
            if (p == null)
                return "无玩家";
            var planet = p.planetData;
            var factory = planet?.factory;
            return "player pos=" + p.position.ToString("F2") + " forward=" + p.forward.ToString("F2")
                + " planet=" + (planet != null ? planet.id : -1) + " radius=" + (planet != null ? planet.realRadius : 0).ToString("F2")
                + " factory=" + (factory != null);
        }

        private static string CmdNear(string[] parts)
        {
            // float.TryParse sets radius to 0 when the argument is not a number, so "near x" lists
            // only entities at distance zero rather than falling back to 30.
            float radius = 30f;
            if (parts.Length > 1)
                float.TryParse(parts[1], out radius);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            var sb = new StringBuilder();
            int count = 0;
            var pool = factory.entityPool;
            // A slot is live only when its stored id equals its index; other slots are skipped.
            // The loop is bounded by both the entity cursor and the pool length.
            for (int i = 1; i < factory.entityCursor && i < pool.Length; i++)
            {
                var e = pool[i];
                if (e.id != i)
                    continue;
                float d = Vector3.Distance(e.pos, GameMain.mainPlayer.position);
                if (d > radius)
                    continue;
                // At most 60 entries are printed: the 61st match raises count to 61, appends "..."
                // and stops, so a header count of 61 means the list was cut off.
                if (count++ >= 60)
                {
                    sb.AppendLine("...");
                    break;
                }
                sb.AppendLine("  e" + i + " proto=" + e.protoId + " d=" + d.ToString("F1")
                    + " storage=" + e.storageId + " asm=" + e.assemblerId + " miner=" + e.minerId
                    + " station=" + e.stationId + " disp=" + e.dispenserId + " bb=" + e.battleBaseId
                    + " kind=" + HostKinds.Classify(factory, i));
            }
            return "near r=" + radius + " count=" + count + "\n" + sb;
        }

        private static string CmdFind(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：find <关键字>";
            // Only the first word after find is searched, because arguments are split on spaces
            // and tabs.
            string key = parts[1];
            var sb = new StringBuilder();
            int count = 0;
            foreach (var it in LDB.items.dataArray)
            {
                if (it == null)
                    continue;
                // The translated name is preferred, falling back to Name; items with neither are
                // skipped. Matching is a case-insensitive substring test.
                string name = it.name ?? it.Name;
                if (string.IsNullOrEmpty(name))
                    continue;
                if (name.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Capped at 40 the same way as near, so a reported hit count of 41 means the list
                // was cut off.
                if (count++ >= 40)
                {
                    sb.AppendLine("...");
                    break;
                }
                sb.AppendLine("  " + it.ID + " " + name + " isEntity=" + it.IsEntity + " canBuild=" + it.CanBuild);
            }
            return "find '" + key + "' 命中 " + count + "\n" + sb;
        }

        private static string CmdSpawn(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：spawn <itemId> [dist] [recipeId]";
            int itemId = int.Parse(parts[1]);
            float dist = 14f;
            if (parts.Length > 2)
                float.TryParse(parts[2], out dist);
            // The optional recipe id uses int.Parse, so a non-numeric value throws instead of
            // defaulting to 0.
            int recipeId = parts.Length > 3 ? int.Parse(parts[3]) : 0;

            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            var proto = LDB.items.Select(itemId);
            if (proto == null)
                return "未知物品 " + itemId;

            Vector3 playerPos = GameMain.mainPlayer.position;
            Vector3 up = playerPos.normalized;
            // Forward is projected onto the tangent plane at the player; when the player faces
            // almost straight up or down the projection is near zero, and a fixed tangent from
            // Cross(up, right) is used instead.
            Vector3 fwd = Vector3.ProjectOnPlane(GameMain.mainPlayer.forward, up).normalized;
            if (fwd.sqrMagnitude < 0.01f)
                fwd = Vector3.Cross(up, Vector3.right).normalized;
            // The point dist ahead is pushed back onto the sphere at 0.2 above realRadius.
            // Example: radius 200, player at (0,200,0) facing (0,0,1), dist 14: (0,200,14)
            // normalized and scaled by 200.2 is about (0, 199.71, 13.98), about 14 away along the
            // surface.
            Vector3 spot = (playerPos + fwd * dist).normalized * (planet.realRadius + 0.2f);
            Quaternion rot = Quaternion.LookRotation(fwd, up);

            // alt is set to the position's distance from the planet center, and the rotation faces
            // the projected forward with the local up.
            var entity = new EntityData
            {
                protoId = (short)itemId,
                modelIndex = (short)proto.ModelIndex,
                pos = spot,
                rot = rot,
                alt = spot.magnitude,
                localized = true
            };
            // The entity is created directly with all its components, with no prebuild stage; a
            // non-positive id means creation failed.
            int eid = factory.AddEntityDataWithComponents(entity, 0);
            if (eid <= 0)
                return "生成失败";
            var e = factory.entityPool[eid];
            // A recipe is applied only when the new entity has an assembler component, so a recipe
            // given with any other item is ignored without a message.
            if (recipeId > 0 && e.assemblerId > 0)
                factory.factorySystem.assemblerPool[e.assemblerId].SetRecipe(recipeId, factory.entitySignPool);
            return "已生成 entity=" + eid + " proto=" + itemId + " pos=" + spot.ToString("F2")
                + " asm=" + e.assemblerId + " storage=" + e.storageId + " recipe=" + recipeId;
        }

        private static string CmdRecipe(string[] parts)
        {
            if (parts.Length < 3)
                return "用法：recipe <entityId> <recipeId>";
            int eid = int.Parse(parts[1]);
            int recipeId = int.Parse(parts[2]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            // Only the range of the id is checked here, not whether the slot is live.
            if (eid <= 0 || eid >= factory.entityPool.Length)
                return "实体非法";
            int asmId = factory.entityPool[eid].assemblerId;
            if (asmId <= 0)
                return "实体 " + eid + " 不是装配器";
            // After the recipe changes, the hidden-dispenser code is notified and then synced, the
            // same pair StartSyncForHost calls; exceptions from either are swallowed so the recipe
            // report still comes back.
            factory.factorySystem.assemblerPool[asmId].SetRecipe(recipeId, factory.entitySignPool);
            try
            {
                HiddenDispensers.OnRecipeChanged(factory, eid);
                HiddenDispensers.ForceSync(factory, eid);
            }
            catch { }
            return "实体 " + eid + " 装配器 " + asmId + " 配方设为 " + recipeId;
        }


        private static string CmdUiRecipe(string[] parts)
        {
            // Sets the recipe through the assembler window's own recipe-picker callback instead of
            // calling SetRecipe, so the UI path a player would take is what runs.
            if (parts.Length < 3) return "用法：uirecipe <hostEntityId> <recipeId>";
            int host=int.Parse(parts[1]), recipeId=int.Parse(parts[2]);
            var planet=GameMain.mainPlayer?.planetData; var factory=planet?.factory;
            if(factory==null)return "无工厂";
            // Requires a live entity, meaning its stored id equals its index, that has an
            // assembler component.
            if(host<=0||host>=factory.entityPool.Length||factory.entityPool[host].id!=host)return "实体非法";
            int asm=factory.entityPool[host].assemblerId;
            if(asm<=0)return "不是装配器";
            var win=(UIRoot.instance!=null&&UIRoot.instance.uiGame!=null)?UIRoot.instance.uiGame.assemblerWindow:null;
            if(win==null)return "找不到装配器窗口";
            // Select gives null for an unknown recipe id, and that null is passed to the callback
            // unchanged.
            var recipe=LDB.recipes.Select(recipeId);
            // OnRecipePickerReturn is found by name through reflection and called on the window
            // instance.
            var method=AccessTools.Method(typeof(UIAssemblerWindow),"OnRecipePickerReturn",null,null);
            if(method==null)return "找不到 OnRecipePickerReturn";
            // The window's prior visibility is remembered, so finally closes it only if this
            // command opened it; finally also runs when the catch returns early.
            bool wasActive=win.active;
            try{
                // The window is pointed at this factory and assembler before opening and before
                // the callback, so the callback acts on the requested host rather than on whatever
                // the window showed last. These fields are not restored afterwards.
                win.factory=factory; win.factorySystem=factory.factorySystem; win.assemblerId=asm;
                if(!wasActive)win._Open();
                method.Invoke(win,new object[]{recipe});
            }catch(Exception e){return "uirecipe 异常："+e;}
            finally{ if(!wasActive)win._Close(); }
            // The hidden-dispenser sync runs after the window has been closed again, and the
            // host's debug info is appended to the reply.
            StartSyncForHost(factory,host);
            return "已通过真实 UI 回调设置配方 "+recipeId+"\n"+HiddenDispensers.DebugInfo(factory,host);
        }
        /// <summary>
        /// Notifies hidden-dispenser code that the host's recipe changed and then forces a sync;
        /// any exception from either call is swallowed.
        /// </summary>
        private static void StartSyncForHost(PlanetFactory f,int host){ try{HiddenDispensers.OnRecipeChanged(f,host);HiddenDispensers.ForceSync(f,host);}catch{} }
        /// <summary>
        /// The save name is the single word after the command, so it cannot contain spaces; the
        /// bool result of SaveCurrentGame is printed and exceptions come back as text.
        /// </summary>
        private static string CmdSaveGame(string[] parts)
        { if(parts.Length<2)return"用法：savegame <name>"; try{ bool ok=GameSave.SaveCurrentGame(parts[1]); return "SaveCurrentGame("+parts[1]+") => "+ok;}catch(Exception e){return"savegame 异常："+e;} }
        /// <summary>
        /// Loads the named save the same way and prints its bool result; exceptions come back as
        /// text instead of reaching Tick.
        /// </summary>
        private static string CmdLoadGame(string[] parts)
        { if(parts.Length<2)return"用法：loadgame <name>"; try{ bool ok=GameSave.LoadCurrentGame(parts[1]); return "LoadCurrentGame("+parts[1]+") => "+ok;}catch(Exception e){return"loadgame 异常："+e;} }

        private static string CmdTpTo(string[] parts)
        {
            if (parts.Length < 2) return "用法：tpto <entityId> [distance=12]";
            // distance uses float.Parse, so a non-numeric value throws, unlike the TryParse used
            // by near and spawn.
            int e=int.Parse(parts[1]); float dist=parts.Length>2?float.Parse(parts[2]):12f;
            var planet=GameMain.mainPlayer?.planetData; var factory=planet?.factory;
            if(factory==null)return"无工厂"; if(e<=0||e>=factory.entityPool.Length||factory.entityPool[e].id!=e)return"实体非法";
            var en=factory.entityPool[e]; Vector3 up=en.pos.normalized;
            // side is a tangent from Cross(up, right); when the entity sits near the x axis that
            // product is near zero, and Cross(up, forward) is used instead.
            Vector3 side=Vector3.Cross(up,Vector3.right).normalized; if(side.sqrMagnitude<0.01f)side=Vector3.Cross(up,Vector3.forward).normalized;
            // The player is placed dist above the entity and 0.35 times dist to the side; with the
            // default 12 that is 12 up and 4.2 across.
            Vector3 playerPos=en.pos+up*dist+side*(dist*0.35f);
            var p=GameMain.mainPlayer;
            // Only the player's transform is written, then turned to look at the entity with the
            // entity's local up as up.
            try{ p.transform.position=playerPos; p.transform.rotation=Quaternion.LookRotation((en.pos-playerPos).normalized,up); }
            catch(Exception ex){return"tpto 异常："+ex;}
            return "player 移动到 "+playerPos.ToString("F2")+"，看向 entity "+e;
        }

        private static string CmdModelCfg(string[] parts)
        {
            if (parts.Length < 2) return "用法：modelcfg <protoId> <heightDelta> <yawDelta> [localX localY localZ] | modelcfg list | modelcfg reset";
            // list and reset are checked first; any other first argument is read as a protoId
            // below.
            string sub=parts[1].ToLowerInvariant();
            if(sub=="list")return HostKinds.DumpPlacementOverrides();
            if(sub=="reset"){ HostKinds.ResetPlacementOverrides(); return "已恢复内置覆盖\n"+HostKinds.DumpPlacementOverrides(); }
            // Height and yaw are required. The local offset is used only when all three of x, y
            // and z are given, seven parts in all, so with one or two of them the offset stays
            // zero.
            if(parts.Length<4)return"用法：modelcfg <protoId> <heightDelta> <yawDelta> [localX localY localZ]";
            int proto=int.Parse(parts[1]); float h=float.Parse(parts[2]), yaw=float.Parse(parts[3]); Vector3 off=Vector3.zero;
            if(parts.Length>=7) off=new Vector3(float.Parse(parts[4]),float.Parse(parts[5]),float.Parse(parts[6]));
            HostKinds.SetPlacementOverride(proto,h,yaw,off);
            return "已设置\n"+HostKinds.DumpPlacementOverrides();
        }

        private static string CmdHiddenDispenser(string[] parts)
        {
            // A bare "hdisp" defaults to info but then fails the length check below and returns
            // the usage text; "hdisp all" is the only form without a host id.
            string sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "info";
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null) return "无工厂";
            // 枚举入口
            if (sub == "all") return HiddenDispensers.DumpAll(factory);
            if (parts.Length < 3) return "用法：hdisp info|add|remove|sync <hostEntityId> | hdisp all";
            // A host id that does not parse as an integer is reported instead of throwing.
            if (!int.TryParse(parts[2], out int host)) return "宿主实体非法";
            switch (sub)
            {
                case "info":
                    return HiddenDispensers.DebugInfo(factory, host);
                case "add":
                {
                    // ForceEnsure returns the hidden dispenser's entity id, or a non-positive
                    // value when none was made or found; the debug info is appended in both cases.
                    int eid = HiddenDispensers.ForceEnsure(factory, host);
                    if (eid <= 0) return "未能创建/找到隐藏配送器（宿主需为装配器族且已有实体配送器）\n" + HiddenDispensers.DebugInfo(factory, host);
                    return "已确保隐藏配送器 entity=" + eid + "\n" + HiddenDispensers.DebugInfo(factory, host);
                }
                case "sync":
                    // A non-positive return from ForceSync is answered with the
                    // no-hidden-dispenser message instead of the debug info.
                    if (HiddenDispensers.ForceSync(factory, host) <= 0)
                        return "该宿主没有隐藏配送器（已排队补建，下一帧处理）";
                    return "已同步\n" + HiddenDispensers.DebugInfo(factory, host);
                case "remove":
                    // RemoveForHost returning false is reported as the host having no hidden
                    // dispenser.
                    if (!HiddenDispensers.RemoveForHost(factory, host))
                        return "该宿主没有隐藏配送器";
                    return "已删除该宿主的隐藏配送器";
                default: return "未知子命令：" + sub;
            }
        }

        private static string CmdAttach(string[] parts)
        {
            // Attaches a dispenser the way construction does: a prebuild is made at the host's
            // mount point, linked to the host, and finished by the player, instead of creating the
            // entity directly as spawn does.
            if (parts.Length < 2)
                return "用法：attach <hostEntityId> [dispenserItemId=2107]";
            int host = int.Parse(parts[1]);
            int dispenserId = parts.Length > 2 ? int.Parse(parts[2]) : 2107;
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            // The host must be a live entity, meaning its stored id equals its index.
            if (host <= 0 || host >= factory.entityPool.Length || factory.entityPool[host].id != host)
                return "宿主非法";
            var item = LDB.items.Select(dispenserId);
            if (item == null)
                return "未知配送器物品 " + dispenserId;
            // Classify runs before anything is built, so kind reports the host as it was before
            // the dispenser existed.
            var kind = HostKinds.Classify(factory, host);
            // GetPlacement supplies both the mount position and the rotation, including the
            // configured extra top offset.
            var placement = HostKinds.GetPlacement(factory, host, ModConfig.ExtraTopOffset.Value);
            Vector3 spot = placement.Position;
            Quaternion rot = placement.Rotation;
            var ppData = new PrebuildData
            {
                protoId = (short)dispenserId,
                modelIndex = (short)item.ModelIndex,
                pos = spot,
                rot = rot
            };
            // InitParametersArray(0) is called before the prebuild is added, as CmdPbPair and
            // TryAttachAt also do.
            ppData.InitParametersArray(0);
            int ppId = factory.AddPrebuildDataWithComponents(ppData);
            if (ppId <= 0)
                return "预建造失败";
            // The prebuild is addressed by its negated id and the host entity by its positive id,
            // and the value 13 is passed by every attach path in this class. The link is recorded
            // while the dispenser is still a prebuild.
            factory.WriteObjectConn(-ppId, 0, false, host, 13);
            // 用玩家实体化 —— 正常建造流程
            factory.BuildFinally(GameMain.mainPlayer, ppId, true, false);
            // 找到刚生成的配送器实体
            int spawned = 0;
            // BuildFinally's result is not used; the new entity is found by scanning for a live
            // entity of the dispenser proto within sqrt(0.05), about 0.22, of the intended spot,
            // taking the lowest such id.
            for (int i = 1; i < factory.entityCursor && i < factory.entityPool.Length; i++)
            {
                if (factory.entityPool[i].id == i && factory.entityPool[i].protoId == dispenserId
                    && (factory.entityPool[i].pos - spot).sqrMagnitude <= 0.05f)
                {
                    spawned = i;
                    break;
                }
            }
            // When nothing matched, the reply gives the prebuild id so the prebuild can be
            // inspected.
            if (spawned == 0)
                return "已建预建造 " + ppId + "，但没找到生成的配送器实体";
            // The pool entry may be null, so every field in the reply below is guarded.
            var d = factory.transport.dispenserPool[factory.entityPool[spawned].dispenserId];
            return "已挂载 dispenser entity=" + spawned + " dispenserId=" + (d != null ? d.id : 0)
                + " host=" + host + " kind=" + kind
                + " hostStorage=" + factory.entityPool[host].storageId
                + " dispenser.storage=" + (d != null && d.storage != null ? d.storage.id.ToString() : "null")
                + " storage.entity=" + (d != null && d.storage != null ? d.storage.entityId.ToString() : "-");
        }

        private static string CmdState(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：state <entityId>";
            int eid = int.Parse(parts[1]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            if (eid <= 0 || eid >= factory.entityPool.Length)
                return "实体非法";
            var e = factory.entityPool[eid];
            // A slot whose stored id differs from its index is reported as not existing.
            if (e.id != eid)
                return "实体 " + eid + " 不存在";
            var sb = new StringBuilder();
            sb.AppendLine("entity " + eid + " proto=" + e.protoId + " model=" + e.modelIndex
                + " pos=" + e.pos.ToString("F2") + " rot=" + e.rot.eulerAngles.ToString("F1"));
            sb.AppendLine("  ids: storage=" + e.storageId + " assembler=" + e.assemblerId
                + " miner=" + e.minerId + " station=" + e.stationId + " dispenser=" + e.dispenserId
                + " battleBase=" + e.battleBaseId + " tank=" + e.tankId + " pc=" + e.powerConId);
            sb.AppendLine("  hostKind=" + HostKinds.Classify(factory, eid));
            if (e.storageId > 0)
            {
                // The storage lookup is guarded against a missing pool and an out-of-range id; a
                // null entry skips the storage block.
                var st = factory.factoryStorage?.storagePool != null && e.storageId < factory.factoryStorage.storagePool.Length
                    ? factory.factoryStorage.storagePool[e.storageId] : null;
                if (st != null)
                {
                    sb.AppendLine("  storage id=" + st.id + " entity=" + st.entityId + " size=" + st.size
                        + " bottom=" + st.bottom + " top=" + st.top
                        + " bottomStorage=" + (st.bottomStorage != null ? st.bottomStorage.id.ToString() : "null")
                        + " topStorage=" + (st.topStorage != null ? st.topStorage.id.ToString() : "null"));
                    // One line per grid cell, up to the storage's size, showing item, count and
                    // stack size.
                    for (int i = 0; i < st.size; i++)
                        sb.AppendLine("    grid[" + i + "] item=" + st.grids[i].itemId + " count=" + st.grids[i].count
                            + " stack=" + st.grids[i].stackSize);
                }
            }
            if (e.assemblerId > 0 && factory.factorySystem?.assemblerPool != null)
            {
                var a = factory.factorySystem.assemblerPool[e.assemblerId];
                // bufferMul comes from HostInventory.InputBufferMultiplier for this assembler
                // component.
                sb.AppendLine("  assembler id=" + a.id + " recipe=" + a.recipeId + " type=" + a.recipeType
                    + " speed=" + a.speed + " speedOverride=" + a.speedOverride + " time=" + a.time
                    + " bufferMul=" + HostInventory.InputBufferMultiplier(a));
                if (a.recipeExecuteData != null)
                {
                    sb.AppendLine("    requires=" + JoinInts(a.recipeExecuteData.requires) + " counts=" + JoinInts(a.recipeExecuteData.requireCounts));
                    sb.AppendLine("    products=" + JoinInts(a.recipeExecuteData.products) + " counts=" + JoinInts(a.recipeExecuteData.productCounts));
                }
                sb.AppendLine("    served=" + JoinInts(a.served) + " incServed=" + JoinInts(a.incServed) + " produced=" + JoinInts(a.produced));
            }
            if (e.dispenserId > 0)
            {
                // The dispenser block is printed only when the pool and the entry both exist.
                var d = factory.transport?.dispenserPool != null ? factory.transport.dispenserPool[e.dispenserId] : null;
                if (d != null)
                    sb.AppendLine("  dispenser id=" + d.id + " storageId=" + d.storageId
                        + " storage=" + (d.storage != null ? d.storage.id.ToString() : "null")
                        + " storageEntity=" + (d.storage != null ? d.storage.entityId.ToString() : "-")
                        + " filter=" + d.filter + " energy=" + d.energy + "/" + d.energyMax
                        + " playerMode=" + d.playerMode + " storageMode=" + d.storageMode
                        + " idleCourier=" + d.idleCourierCount + " workCourier=" + d.workCourierCount
                        + " autoReplenish=" + d.courierAutoReplenish
                        + " pairCount=" + d.pairCount + " playerPairCount=" + d.playerPairCount
                        + " holdup=" + d.holdupItemCount
                        + " playerOrdered=" + d.playerOrdered + " storageOrdered=" + d.storageOrdered);
            }
            return sb.ToString();
        }

        private static string JoinInts(int[] arr)
        {
            // Formats as [a,b,c]; an empty array gives [] and a null array gives "null".
            if (arr == null) return "null";
            var sb = new StringBuilder("[");
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(arr[i]);
            }
            sb.Append(']');
            return sb.ToString();
        }

        private static string CmdPickTest(string[] parts)
        {
            if (parts.Length < 4)
                return "用法：picktest <host> <itemId> <count>";
            // Calls PlanetFactory.PickFromStorage on the host as game code would, so any patch
            // listed by patched takes part and the items really leave the host. host is not
            // range-checked, so an out-of-range id throws and Tick reports it.
            int host = int.Parse(parts[1]);
            int item = int.Parse(parts[2]);
            int want = int.Parse(parts[3]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            int got = factory.PickFromStorage(host, item, want, out int inc);
            return "PickFromStorage(host=" + host + ", item=" + item + ", want=" + want + ") -> " + got + " inc=" + inc
                + " hostKind=" + HostKinds.Classify(factory, host) + " hostStorage=" + factory.entityPool[host].storageId;
        }

        private static string CmdInsertTest(string[] parts)
        {
            if (parts.Length < 4)
                return "用法：inserttest <host> <itemId> <count> [inc]";
            int host = int.Parse(parts[1]);
            int item = int.Parse(parts[2]);
            int count = int.Parse(parts[3]);
            int inc = parts.Length > 4 ? int.Parse(parts[4]) : 0;
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            // Runs a real InsertIntoStorage into the host with the given inc and the last flag
            // false, and prints the returned value and remainInc unchanged.
            int remain = factory.InsertIntoStorage(host, item, count, inc, out int remainInc, false);
            return "InsertIntoStorage(host=" + host + ", item=" + item + ", want=" + count + ") -> " + remain
                + " remainInc=" + remainInc + " hostKind=" + HostKinds.Classify(factory, host)
                + " hostStorage=" + factory.entityPool[host].storageId;
        }

        /// <summary>把装配器某产物的已产出设为指定值，以便制造台侧供给有货可送。</summary>
        private static string CmdSetProduced(string[] parts)
        {
            // Finds the first recipe product equal to itemId, overwrites its produced counter and
            // stores the component back in the pool. Example: products [10, 20] with item 20 sets
            // produced[1]; an item not among the products changes nothing.
            if (parts.Length < 4)
                return "用法：setproduced <host> <itemId> <count>";
            int host = int.Parse(parts[1]);
            int item = int.Parse(parts[2]);
            int count = int.Parse(parts[3]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            // host is used as an index without a range check; an assemblerId of 0 or less means
            // the entity is not an assembler.
            int asm = factory.entityPool[host].assemblerId;
            if (asm <= 0)
                return "不是装配器";
            var a = factory.factorySystem.assemblerPool[asm];
            // recipeExecuteData is null when no recipe is set, so there are no products to match.
            if (a.recipeExecuteData == null)
                return "装配器没有配方";
            var products = a.recipeExecuteData.products;
            // Bounded by both arrays, so a produced array shorter than products cannot be overrun.
            for (int i = 0; i < products.Length && i < a.produced.Length; i++)
            {
                if (products[i] == item)
                {
                    a.produced[i] = count;
                    factory.factorySystem.assemblerPool[asm] = a;
                    return "装配器 " + asm + " produced[" + i + "] = " + count;
                }
            }
            return "配方产物里没有 " + item;
        }

        /// <summary>把装配器某原料的已消耗设为指定值（对应制造侧 served）。</summary>
        private static string CmdSetServed(string[] parts)
        {
            // Same search as setproduced but over requires and served: the first required item
            // equal to itemId gets its served counter replaced and the component is stored back.
            if (parts.Length < 4)
                return "用法：setserved <host> <itemId> <count>";
            int host = int.Parse(parts[1]);
            int item = int.Parse(parts[2]);
            int count = int.Parse(parts[3]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            int asm = factory.entityPool[host].assemblerId;
            if (asm <= 0)
                return "不是装配器";
            var a = factory.factorySystem.assemblerPool[asm];
            if (a.recipeExecuteData == null)
                return "装配器没有配方";
            var requires = a.recipeExecuteData.requires;
            for (int i = 0; i < requires.Length && i < a.served.Length; i++)
            {
                if (requires[i] == item)
                {
                    a.served[i] = count;
                    factory.factorySystem.assemblerPool[asm] = a;
                    return "装配器 " + asm + " served[" + i + "] = " + count;
                }
            }
            return "配方原料里没有 " + item;
        }

        private static string CmdDelete(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：del <entityId>";
            int eid = int.Parse(parts[1]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            // No range or liveness check is made before removal, and the entity cursor is printed
            // afterwards.
            factory.RemoveEntityWithComponents(eid, true);
            return "已删除 entity " + eid + "（当前实体游标 " + factory.entityCursor + "）";
        }

        private static string CmdGive(string[] parts)
        {
            if (parts.Length < 3)
                return "用法：give <itemId> <count>";
            int itemId = int.Parse(parts[1]);
            int count = int.Parse(parts[2]);
            var player = GameMain.mainPlayer;
            if (player?.package == null)
                return "无背包";
            // AddItemStacked is called with inc 0; the reply shows how many items were added and
            // the inc value the call returned.
            int added = player.package.AddItemStacked(itemId, count, 0, out int inc);
            return "give item=" + itemId + " count=" + count + " added=" + added + " remainInc=" + inc;
        }

        private static string CmdAsmTypes()
        {
            var sb = new StringBuilder();
            sb.AppendLine("装配器族 / 采集 / 基站 预制体类型（运行期实测）：");
            foreach (var it in LDB.items.dataArray)
            {
                if (it == null)
                    continue;
                var desc = it.prefabDesc;
                if (desc == null)
                    continue;
                // An item is listed when its prefab is an assembler, a battle base or a vein
                // collector, or a station whose minerType is not None; items without a prefab are
                // skipped.
                bool interesting = desc.isAssembler || desc.isBattleBase || desc.isVeinCollector
                    || (desc.isStation && desc.minerType != EMinerType.None);
                if (!interesting)
                    continue;
                sb.AppendLine("  " + it.ID + " " + it.name
                    + " isAssembler=" + desc.isAssembler
                    + " recipeType=" + desc.assemblerRecipeType + "(" + (byte)desc.assemblerRecipeType + ")"
                    + " isStorage=" + desc.isStorage
                    + " isBattleBase=" + desc.isBattleBase
                    + " isVeinCollector=" + desc.isVeinCollector
                    + " isDispenser=" + desc.isDispenser);
            }
            return sb.ToString();
        }

        /// <summary>打印当前本 mod 给哪些方法挂了补丁，用于确认 Harmony 是否生效。</summary>
        private static string CmdPatched()
        {
            // Only this fixed list of game methods is checked, so a method missing from it never
            // shows up in the report.
            var sb = new StringBuilder();
            AppendPatches(sb, typeof(BuildTool_Addon), "UpdateRaycast");
            AppendPatches(sb, typeof(BuildTool_Addon), "DeterminePreviews");
            AppendPatches(sb, typeof(BuildTool_Addon), "CheckBuildConditions");
            AppendPatches(sb, typeof(PlanetFactory), "PickFromStorage");
            AppendPatches(sb, typeof(PlanetFactory), "InsertIntoStorage");
            AppendPatches(sb, typeof(DispenserComponent), "PickFromStoragePrecalc");
            AppendPatches(sb, typeof(DispenserComponent), "InsertIntoStoragePrecalc");
            AppendPatches(sb, typeof(PlanetTransport), "NewDispenserComponent");
            AppendPatches(sb, typeof(PlanetTransport), "ConnectToDispenser");
            AppendPatches(sb, typeof(PlanetFactory), "AddEntityDataWithComponents");
            AppendPatches(sb, typeof(PlanetFactory), "AddPrebuildDataWithComponents");
            AppendPatches(sb, typeof(BuildTool_BlueprintPaste), "CheckBuildConditions");
            AppendPatches(sb, typeof(BuildTool_BlueprintPaste), "CreatePrebuilds");
            AppendPatches(sb, typeof(UIGame), "OnPlayerInspecteeChange");
            AppendPatches(sb, typeof(DispenserComponent), "GuessFilter");
            AppendPatches(sb, typeof(UIDispenserWindow), "OnGuessFilterButtonClick");
            AppendPatches(sb, typeof(UIControlPanelDispenserInspector), "OnGuessFilterButtonClick");
            return sb.ToString();
        }

        private static void AppendPatches(StringBuilder sb, Type type, string methodName)
        {
            // Lookup is by type and name only; a name that is not found prints a not-found line
            // instead of throwing.
            var method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                sb.AppendLine("  " + type.Name + "." + methodName + " => 方法未找到");
                return;
            }
            // GetPatchInfo reports patches from every Harmony instance, not only this mod's, and
            // returns null when the method has none at all.
            var info = HarmonyLib.Harmony.GetPatchInfo(method);
            if (info == null)
            {
                sb.AppendLine("  " + type.Name + "." + methodName + " => 无 Harmony 补丁");
                return;
            }
            sb.AppendLine("  " + type.Name + "." + methodName
                + " => prefix=" + info.Prefixes.Count
                + " postfix=" + info.Postfixes.Count
                + " transpiler=" + info.Transpilers.Count);
        }

        /// <summary>
        /// Shared hit buffer for raytest; RaycastNonAlloc stores at most 64 hits and drops the
        /// rest.
        /// </summary>
        private static readonly RaycastHit[] RayHits = new RaycastHit[64];

        /// <summary>
        /// 现在视线命中了什么，以及 Addon 的取宿主逻辑最终给出什么。
        /// </summary>
        private static string CmdRayTest(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：raytest <hostEntityId>";
            int host = int.Parse(parts[1]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            if (host <= 0 || host >= factory.entityPool.Length || factory.entityPool[host].id != host)
                return "宿主非法";
            var player = GameMain.mainPlayer;
            var tool = player?.controller?.actionBuild?.addonTool;
            if (tool == null)
                return "addonTool 未就绪";
            var e = factory.entityPool[host];
            // The ray starts 8 units above the host along its local up and points straight down,
            // the same aim simplace uses.
            Vector3 up = e.pos.normalized;
            var ray = new Ray(e.pos + up * 8f, -up);
            // The controller target and the cursor colliders are updated first, and the tool's
            // mouseRay is overwritten; these changes stay in place after the command.
            player.controller.cmd.target = e.pos;
            try { factory.planet.physics.UpdateCollidersForCursor(); } catch { }
            tool.mouseRay = ray;

            // FindTargetEntity runs on the same tool state a real cursor would leave, so its
            // result can be compared with the host id printed beside it.
            int preferred = HostKinds.FindTargetEntity(tool);
            var sb = new StringBuilder();
            sb.AppendLine("ray origin=" + ray.origin.ToString("F2") + " dir=" + ray.direction.ToString("F2")
                + " => FindTargetEntity=" + preferred + " (host=" + host + ")");
            // A raw physics cast of 800 units on all layers, triggers included, then lists every
            // collider the ray hits.
            int count = Physics.RaycastNonAlloc(ray, RayHits, 800f, ~0, QueryTriggerInteraction.Collide);
            sb.AppendLine("  RaycastAll 命中 " + count + " 个：");
            var data = new ColliderData();
            for (int i = 0; i < count && i < RayHits.Length; i++)
            {
                var hit = RayHits[i];
                // GetColliderData maps a hit collider to the planet's collider data; when it
                // returns false only layer, name, distance and trigger flag are printed.
                bool ok = factory.planet.physics.GetColliderData(hit.collider, ref data);
                sb.AppendLine("    layer=" + hit.collider.gameObject.layer + " name=" + hit.collider.name
                    + " d=" + hit.distance.ToString("F2") + " isTrigger=" + hit.collider.isTrigger
                    + " hasData=" + ok
                    + (ok ? " objType=" + data.objType + " objId=" + data.objId + " isForBuild=" + data.isForBuild : ""));
            }
            return sb.ToString();
        }

        private static string CmdSetEnergy(string[] parts)
        {
            if (parts.Length < 3)
                return "用法：setenergy <dispenserEntityId> <amount>";
            int eid = int.Parse(parts[1]);
            long amount = long.Parse(parts[2]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            if (eid <= 0 || eid >= factory.entityPool.Length)
                return "实体非法";
            int dispId = factory.entityPool[eid].dispenserId;
            if (dispId <= 0)
                return "不是配送器";
            var d = factory.transport.dispenserPool[dispId];
            // The amount is written straight to the field with no clamp; energyMax is printed
            // beside it so values above the maximum stand out.
            d.energy = amount;
            return "配送器 " + dispId + " energy=" + d.energy + "/" + d.energyMax;
        }

        private static string CmdSetCouriers(string[] parts)
        {
            if (parts.Length < 3)
                return "用法：setcouriers <dispenserEntityId> <idleCount>";
            int eid = int.Parse(parts[1]);
            int count = int.Parse(parts[2]);
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            if (eid <= 0 || eid >= factory.entityPool.Length)
                return "实体非法";
            int dispId = factory.entityPool[eid].dispenserId;
            if (dispId <= 0)
                return "不是配送器";
            var d = factory.transport.dispenserPool[dispId];
            d.idleCourierCount = count;
            // The idle count is written directly; maxCourier is the length of workCourierDatas, or
            // 0 when that array is null.
            return "配送器 " + dispId + " idleCourier=" + d.idleCourierCount + " maxCourier=" + (d.workCourierDatas != null ? d.workCourierDatas.Length : 0);
        }

        /// <summary>从一段文字里取第 occurrence 次 marker 之后紧跟的整数（marker 不存在返回 0）。</summary>
        private static int ExtractInt(string text, string marker, int occurrence)
        {
            // Finds occurrence+1 copies of the marker in turn, so occurrence 0 is the first.
            // Example: in "entity=57 proto=9", marker "entity=" gives 57. Only plain digits are
            // read, so "entity=-3" yields 0, which callers treat as failure.
            int at = -1;
            for (int i = 0; i <= occurrence; i++)
            {
                at = text.IndexOf(marker, at + 1, StringComparison.Ordinal);
                if (at < 0) return 0;
            }
            // Reading starts right after the marker. "storage.entity=" also contains "entity=", so
            // later occurrences can land on that field.
            at += marker.Length;
            int end = at;
            while (end < text.Length && char.IsDigit(text[end])) end++;
            if (end == at) return 0;
            return int.Parse(text.Substring(at, end - at));
        }

        private static int ExtractLastEntity(string text)
        {
            int at = text.LastIndexOf("entity=", StringComparison.Ordinal);
            if (at < 0) return 0;
            at += "entity=".Length;
            int end = at;
            while (end < text.Length && char.IsDigit(text[end])) end++;
            if (end == at) return 0;
            return int.Parse(text.Substring(at, end - at));
        }
        /// <summary>
        /// Entity ids from the last e2e run, assigned together only after every setup step returned
        /// an id; e2echeck refuses to run while _e2eHost is 0.
        /// </summary>
        private static int _e2eHost, _e2eStore, _e2eD1, _e2eD2;

        /// <summary>
        /// 一键端到端：搭 宿主制造台 + 储物仓 两套自定义配送子网，给足电和运输机，把
        /// 宿主已产出量设为指定值，等待供给方向自动拿走（验收"制造台内货源给储物仓"）。
        ///
        /// 仅用于开发验收；不要当成正式游戏逻辑依赖它。
        /// </summary>
        private static string CmdE2E(string[] parts)
        {
            // Each step calls another handler with a built argument array and reads the new id
            // back from its report with ExtractInt, so this flow depends on those reports keeping
            // "entity=" before the id they create.
            int produced = parts.Length > 1 ? int.Parse(parts[1]) : 300;
            var sb = new StringBuilder();
            try
            {
                // 1) 宿主：建一个装配台、设配方
                var r = CmdSpawn(new[] { "spawn", "2303", "12", "1" });
                sb.AppendLine("[宿主] " + r.Replace("\n", " | "));
                // In the spawn report the first "entity=" is the new host.
                int host = ExtractInt(r, "entity=", 0);
                if (host <= 0) return sb.ToString() + "\nE2E FAIL: 宿主生成失败";

                // 2) 给玩家背包放配送器
                CmdGive(new[] { "give", "2107", "20" });

                // 3) 模拟放置方式把配送器挂到宿主上（走完整的 BuildTool_Addon 流程）
                r = CmdSimPlace(new[] { "simplace", host.ToString() });
                sb.AppendLine("[放置] " + r.Replace("\n", " | "));
                // The simplace success text puts the new dispenser after its first "entity="; its
                // failure texts hold no such marker and give 0, which stops the flow.
                int disp1 = ExtractInt(r, "entity=", 0);
                if (disp1 <= 0) return sb.ToString() + "\nE2E FAIL: 放置失败";

                // 4) 储物仓：放一个 2102，再挂一个配送器
                r = CmdSpawn(new[] { "spawn", "2102", "20", "0" });
                sb.AppendLine("[储物仓] " + r.Replace("\n", " | "));
                // Same spawn report format, so the first "entity=" is the new storage building.
                int store = ExtractInt(r, "entity=", 0);
                if (store <= 0) return sb.ToString() + "\nE2E FAIL: 储物仓生成失败";
                r = CmdAttach(new[] { "attach", store.ToString() });
                sb.AppendLine("[储物仓挂配送器] " + r.Replace("\n", " | "));
                // In the attach report the dispenser's entity comes first, before
                // "storage.entity=".
                int disp2 = ExtractInt(r, "entity=", 0);
                if (disp2 <= 0) return sb.ToString() + "\nE2E FAIL: 储物仓挂载失败";

                // 5) 两端配送器都设筛选 1101、充能、供快递机
                sb.AppendLine("[设供给] " + CmdSetDispenser(new[] { "setdisp", disp1.ToString(), "1101", "1", "1" }));
                // The host-side dispenser gets storageMode 1 and the storage-side one gets 2, both
                // filtered to item 1101 with auto replenish on; both then receive energy and ten
                // idle couriers.
                sb.AppendLine("[设需求] " + CmdSetDispenser(new[] { "setdisp", disp2.ToString(), "1101", "2", "1" }));
                sb.AppendLine("[给电] " + CmdSetEnergy(new[] { "setenergy", disp1.ToString(), "25000000" }));
                sb.AppendLine("[给电] " + CmdSetEnergy(new[] { "setenergy", disp2.ToString(), "25000000" }));
                sb.AppendLine("[给运输机] " + CmdSetCouriers(new[] { "setcouriers", disp1.ToString(), "10" }));
                sb.AppendLine("[给运输机] " + CmdSetCouriers(new[] { "setcouriers", disp2.ToString(), "10" }));

                // 6) 宿主自己的产出设为指定值
                sb.AppendLine("[产物] " + CmdSetProduced(new[] { "setproduced", host.ToString(), "1101", produced.ToString() }));

                // 7) 立刻强制刷新一次配对
                sb.AppendLine("[配对] " + CmdRefresh());
                // The ids are saved only when setup reaches this point; an early return or an
                // exception keeps the previous run's ids, while entities made so far stay in the
                // world.
                _e2eHost = host; _e2eStore = store; _e2eD1 = disp1; _e2eD2 = disp2;
                sb.AppendLine("E2E SETUP OK host=" + host + " store=" + store + " D1=" + disp1 + " D2=" + disp2);
            }
            catch (Exception e)
            {
                // Exceptions are appended to the report rather than thrown, so the partial step
                // log is still returned.
                sb.AppendLine("E2E EXCEPTION: " + e);
            }
            return sb.ToString();
        }

        /// <summary>打印当前 E2E 实体的完整状态。</summary>
        private static string CmdE2ECheck()
        {
            // Only reads state: it prints the dispenser list and the state of each saved entity,
            // with nested lines indented.
            if (_e2eHost <= 0) return "尚未执行 e2e";
            var sb = new StringBuilder();
            sb.AppendLine("[配送器] " + CmdDispensers().Replace("\n", "\n  "));
            sb.AppendLine("[宿主] " + CmdState(new[] { "state", _e2eHost.ToString() }).Replace("\n", "\n  "));
            sb.AppendLine("[储物仓] " + CmdState(new[] { "state", _e2eStore.ToString() }).Replace("\n", "\n  "));
            sb.AppendLine("[供给端] " + CmdState(new[] { "state", _e2eD1.ToString() }).Replace("\n", "\n  "));
            sb.AppendLine("[需求端] " + CmdState(new[] { "state", _e2eD2.ToString() }).Replace("\n", "\n  "));
            return sb.ToString();
        }

        /// <summary>打印一个预制体的几何参数。</summary>
        private static string CmdPrefab(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：prefab <itemId>";
            int itemId = int.Parse(parts[1]);
            var item = LDB.items.Select(itemId);
            if (item == null) return "未知物品 " + itemId;
            // desc comes from the item here, while pbpair and bptest prefer the model's
            // prefabDesc.
            var desc = item.prefabDesc;
            if (desc == null) return "无 PrefabDesc";
            var sb = new StringBuilder();
            sb.AppendLine("item " + itemId + " " + item.name + " model=" + item.ModelIndex
                + " isEntity=" + item.IsEntity + " canBuild=" + item.CanBuild);
            sb.AppendLine("  isDispenser=" + desc.isDispenser + " isStorage=" + desc.isStorage
                + " addonType=" + desc.addonType + " storageCol=" + desc.storageCol + " storageRow=" + desc.storageRow
                + " isAssembler=" + desc.isAssembler + " recipeType=" + desc.assemblerRecipeType
                + " isBattleBase=" + desc.isBattleBase + " isVeinCollector=" + desc.isVeinCollector
                + " isStation=" + desc.isStation + " minerType=" + desc.minerType);
            sb.AppendLine("  dispenserMaxCourierCount=" + desc.dispenserMaxCourierCount
                + " dispenserMaxEnergyAcc=" + desc.dispenserMaxEnergyAcc
                + " workEnergyPerTick=" + desc.workEnergyPerTick);
            sb.AppendLine("  colliders=" + (desc.colliders != null ? desc.colliders.Length : 0)
                + " addonAreaPoses=" + (desc.addonAreaPoses != null ? desc.addonAreaPoses.Length : 0));
            if (desc.colliders != null)
            {
                for (int i = 0; i < desc.colliders.Length; i++)
                    sb.AppendLine("    collider[" + i + "] pos=" + desc.colliders[i].pos.ToString("F2") + " ext=" + desc.colliders[i].ext.ToString("F2"));
            }
            // topOffset is HostKinds.TopOffset for this prefab with an extra offset of 0.
            sb.AppendLine("  buildCollider pos=" + desc.buildCollider.pos.ToString("F2") + " ext=" + desc.buildCollider.ext.ToString("F2")
                + " topOffset=" + HostKinds.TopOffset(desc, 0f).ToString("F2"));
            return sb.ToString();
        }

        /// <summary>
        /// 模拟"玩家拿着物品放上去"的完整流程，走原版 BuildTool_Addon：设 refId → 把瞄准
        /// 目标抬到视线前方 → 跑真实的 Raycast / DeterminePreviews / CheckBuildConditions
        /// （我们的补丁会生效）→ CreatePrebuilds → 用玩家实体化。
        /// </summary>
        private static string CmdSimPlace(string[] parts)
        {
            if (parts.Length < 2)
                return "用法：simplace <hostEntityId> [dispenserItemId=2107]";
            int host = int.Parse(parts[1]);
            int dispItem = parts.Length > 2 ? int.Parse(parts[2]) : 2107;
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            if (host <= 0 || host >= factory.entityPool.Length || factory.entityPool[host].id != host)
                return "宿主非法";

            var player = GameMain.mainPlayer;
            var controller = player?.controller;
            var actionBuild = controller?.actionBuild;
            var tool = actionBuild?.addonTool;
            if (tool == null)
                return "addonTool 未就绪";

            // Whether the build action and addon tool were already active is saved, so finally
            // closes only what this command opened; every early return below still passes through
            // finally.
            bool activeBefore = actionBuild.active;
            bool toolBefore = ((BuildTool)tool).active;
            try
            {
                // Open and SetToolsFactoryReferences run only when the build action was closed.
                if (!activeBefore)
                {
                    actionBuild.Open();
                    actionBuild.SetToolsFactoryReferences();
                }
                // The tool is opened if needed, and one game tick of it runs before the hand item
                // is set.
                if (!toolBefore)
                    ((BuildTool)tool)._Open();
                ((BuildTool)tool)._GameTick(GameMain.gameTick);

                // 等价于玩家按下配送器的放置键
                controller.cmd.refId = dispItem;
                // refId is the item the controller holds for building; UpdateHandItem returning
                // false ends the command with that refId.
                if (!tool.UpdateHandItem())
                    return "UpdateHandItem 失败：refId=" + controller.cmd.refId;

                // 把鼠标射线/瞄准目标放到宿主顶部
                var hostE = factory.entityPool[host];
                Vector3 up = hostE.pos.normalized;
                // Aim matches raytest: target on the host and a ray from 8 units above it straight
                // down; previews are cleared so only this placement is evaluated.
                controller.cmd.target = hostE.pos;
                try { factory.planet.physics.UpdateCollidersForCursor(); } catch { }
                tool.mouseRay = new Ray(hostE.pos + up * 8f, -up);
                ((BuildTool)tool).buildPreviews.Clear();
                tool.UpdateRaycast();
                // castObjectId is read right after UpdateRaycast, before DeterminePreviews runs.
                int castId = tool.castObjectId;
                tool.DeterminePreviews();
                int previewCount = ((BuildTool)tool).buildPreviews.Count;
                // The first preview's condition is captured before and after CheckBuildConditions,
                // showing what that check, patches included, changed.
                string condBefore = previewCount > 0 ? ((BuildTool)tool).buildPreviews[0].condition.ToString() : "n/a";
                bool condOk = tool.CheckBuildConditions();
                string condAfter = previewCount > 0 ? ((BuildTool)tool).buildPreviews[0].condition.ToString() : "n/a";
                string dbg = "castObjectId=" + castId + " previews=" + previewCount
                    + " condBeforeCheck=" + condBefore + " condAfterCheck=" + condAfter
                    + " checkResult=" + condOk;
                // The command stops unless the check passed and at least one preview exists.
                if (!condOk || ((BuildTool)tool).buildPreviews.Count == 0)
                    return "SIMPLACE FAIL：" + dbg;

                var preview = ((BuildTool)tool).buildPreviews[0];
                tool.CreatePrebuilds();
                // After CreatePrebuilds a created prebuild shows as a negative objId on the
                // preview; zero or a positive value means no prebuild, and the command stops.
                int ppId = preview.objId;
                if (ppId >= 0)
                    return "SIMPLACE FAIL：CreatePrebuilds 未生成预建造（可能是物品不足）：" + dbg;
                // The preview's lpos is where the new entity is searched for afterwards.
                Vector3 spot = preview.lpos;
                // BuildFinally takes the positive prebuild id, hence the negation.
                factory.BuildFinally(player, -ppId, true, false);

                int spawned = 0;
                // The search tolerance here is sqrt(0.5), about 0.71, looser than the 0.22 used by
                // attach.
                for (int i = 1; i < factory.entityCursor && i < factory.entityPool.Length; i++)
                {
                    if (factory.entityPool[i].id == i && factory.entityPool[i].protoId == dispItem
                        && (factory.entityPool[i].pos - spot).sqrMagnitude <= 0.5f)
                    {
                        spawned = i;
                        break;
                    }
                }
                if (spawned == 0)
                    return "SIMPLACE FAIL：已放置但未找到实体：" + dbg;
                var d = factory.transport.dispenserPool[factory.entityPool[spawned].dispenserId];
                return "SIMPLACE OK：" + dbg
                    + "\n  entity=" + spawned + " dispenserId=" + (d != null ? d.id : 0)
                    + " hostStorage=" + factory.entityPool[host].storageId
                    + " dispenser.storage=" + (d != null && d.storage != null ? d.storage.id.ToString() : "null")
                    + " previewLpos=" + spot.ToString("F2") + " hostPos=" + hostE.pos.ToString("F2");
            }
            finally
            {
                // The tool is closed before the build action, each only if it was closed on entry;
                // errors while closing are ignored.
                if (!toolBefore)
                {
                    try { ((BuildTool)tool)._Close(); } catch { }
                }
                if (!activeBefore)
                {
                    try { actionBuild.CloseWithoutResetAxes(); } catch { }
                }
            }
        }

        private static string CmdSetDispenser(string[] parts)
        {
            if (parts.Length < 4)
                return "用法：setdisp <dispenserEntityId> <filter> <storageMode 0/1/2> [autoReplenish 0/1]";
            int eid = int.Parse(parts[1]);
            int filter = int.Parse(parts[2]);
            int mode = int.Parse(parts[3]);
            // autoReplenish is true only when a fifth argument is given and is non-zero.
            bool replenish = parts.Length > 4 && int.Parse(parts[4]) != 0;
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            if (eid <= 0 || eid >= factory.entityPool.Length)
                return "实体非法";
            int dispId = factory.entityPool[eid].dispenserId;
            if (dispId <= 0)
                return "实体 " + eid + " 不是配送器";
            var d = factory.transport.dispenserPool[dispId];
            if (d == null)
                return "配送器组件缺失";
            // A positive filter goes through SetDispenserFilter; 0 or a negative value is written
            // to the field directly.
            if (filter > 0)
                factory.transport.SetDispenserFilter(dispId, filter);
            else
                d.filter = filter;
            // The mode number is cast to EStorageDeliveryMode without a range check.
            d.storageMode = (EStorageDeliveryMode)mode;
            d.courierAutoReplenish = replenish;
            return "配送器 " + dispId + " filter=" + d.filter + " storageMode=" + d.storageMode
                + " autoReplenish=" + d.courierAutoReplenish;
        }

        private static string CmdDispensers()
        {
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            var sb = new StringBuilder();
            int count = 0;
            // Lists live dispensers below the cursor; hostEntity is the entity of the storage
            // below the dispenser's storage, or -1 when there is none.
            for (int i = 1; i < factory.transport.dispenserCursor && i < factory.transport.dispenserPool.Length; i++)
            {
                var d = factory.transport.dispenserPool[i];
                if (d == null || d.id != i)
                    continue;
                count++;
                sb.AppendLine("  disp" + i + " entity=" + d.entityId
                    + " hostEntity=" + (d.storage != null && d.storage.bottomStorage != null ? d.storage.bottomStorage.entityId : -1)
                    + " storage=" + (d.storage != null ? d.storage.id : 0)
                    + " filter=" + d.filter + " storageMode=" + d.storageMode
                    + " playerMode=" + d.playerMode + " auto=" + d.courierAutoReplenish
                    + " idle=" + d.idleCourierCount + " work=" + d.workCourierCount
                    + " pairs=" + d.pairCount + "/" + d.playerPairCount
                    + " energy=" + d.energy);
            }
            return "配送器共 " + count + "\n" + sb;
        }

        private static string CmdRefresh()
        {
            var planet = GameMain.mainPlayer?.planetData;
            var factory = planet?.factory;
            if (factory == null)
                return "无工厂";
            // Player delivery availability is determined first, then dispenser traffic is
            // refreshed with argument 0; stress and e2e call this after configuring dispensers.
            factory.transport.DeterminePlayerDeliveryEnabled(factory);
            factory.transport.RefreshDispenserTraffic(0);
            return "已刷新配送器配对（playerDeliveryEnabled="
                + factory.transport.playerDeliveryEnabled + "）";
        }

        private static string CmdSetStation(string[] parts)
        {
            if (parts.Length < 4) return "用法：setstation <hostEntityId> <itemId> <count>";
            int host=int.Parse(parts[1]), item=int.Parse(parts[2]), count=int.Parse(parts[3]);
            var planet=GameMain.mainPlayer?.planetData; var factory=planet?.factory;
            if(factory==null)return"无工厂";
            // The id is range-checked, but not checked for being live.
            if(host<=0||host>=factory.entityPool.Length)return"实体非法";
            int sid=factory.entityPool[host].stationId;
            if(sid<=0)return"实体 "+host+" 没有物流站组件";
            var st=factory.transport.stationPool[sid];
            if(st?.storage==null)return"站组件缺失";
            // 填充 storage[0]，保持其他槽不变
            int max=count<3000?3000:count;
            // Slot 0 is replaced by a new StationStore, so its previous inc and logic settings
            // reset while other slots stay. max is at least 3000: count 500 gives max 3000, count
            // 5000 gives max 5000.
            st.storage[0]=new StationStore(item,count,0,0,0,max,ELogisticStorage.None,ELogisticStorage.None);
            return "站 "+sid+" storage[0] 设为 item="+item+" count="+count+" max="+max;
        }

        private static string CmdSetMined(string[] parts)
        {
            if (parts.Length < 4) return "用法：setmined <hostEntityId> <itemId> <count>";
            int host=int.Parse(parts[1]), item=int.Parse(parts[2]), count=int.Parse(parts[3]);
            var planet=GameMain.mainPlayer?.planetData; var factory=planet?.factory;
            if(factory==null)return"无工厂";
            if(host<=0||host>=factory.entityPool.Length)return"实体非法";
            int mid=factory.entityPool[host].minerId; if(mid<=0)return"实体 "+host+" 没有采矿机组件";
            var m=factory.factorySystem.minerPool[mid];
            // Sets the miner's held product id and count, then stores the component back in the
            // pool.
            m.productId=item; m.productCount=count;
            factory.factorySystem.minerPool[mid]=m;
            return "采矿机 "+mid+" 暂存 item="+item+" count="+count;
        }

        private static string CmdStation(string[] parts)
        {
            if (parts.Length < 2) return "用法：station <hostEntityId>";
            int host=int.Parse(parts[1]);
            var planet=GameMain.mainPlayer?.planetData; var factory=planet?.factory;
            if(factory==null)return"无工厂";
            if(host<=0||host>=factory.entityPool.Length)return"实体非法";
            int sid=factory.entityPool[host].stationId; if(sid<=0)return"实体 "+host+" 没有物流站组件";
            var st=factory.transport.stationPool[sid];
            var sb=new StringBuilder();
            sb.AppendLine("station id="+st.id+" entity="+st.entityId+" isStellar="+st.isStellar+" storageLen="+st.storage.Length+" idleShip="+st.idleShipCount+" workShip="+st.workShipCount);
            // Only slots with a non-zero item or count are listed.
            for(int i=0;i<st.storage.Length;i++){var s=st.storage[i]; if(s.itemId!=0||s.count!=0)sb.AppendLine("  storage["+i+"] item="+s.itemId+" count="+s.count+" inc="+s.inc+" max="+s.max+" localLogic="+s.localLogic);}
            return sb.ToString();
        }
        private static string CmdPbPair(string[] parts)
        {
            if (parts.Length < 2) return "用法：pbpair <hostItemId> [order hd|dh] [dispenserItemId=2107]";
            int hostItem = int.Parse(parts[1]);
            // order defaults to hd; any value other than dh builds the host first.
            string order = parts.Length > 2 ? parts[2].ToLowerInvariant() : "hd";
            int dispItem = parts.Length > 3 ? int.Parse(parts[3]) : 2107;
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            var player = GameMain.mainPlayer;
            var host = LDB.items.Select(hostItem); var disp = LDB.items.Select(dispItem);
            if (host == null) return "未知宿主物品 " + hostItem;
            if (disp == null) return "未知配送器物品 " + dispItem;
            // The model's prefabDesc is preferred, and the item's desc is used only when the model
            // gives none.
            var desc = LDB.models.Select(host.ModelIndex)?.prefabDesc ?? host.prefabDesc;
            if (desc == null) return "宿主无 PrefabDesc";
            Vector3 playerPos = player.position;
            Vector3 up = playerPos.normalized;
            Vector3 fwd = Vector3.ProjectOnPlane(player.forward, up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.Cross(up, Vector3.right).normalized;
            // The host spot is 12 ahead on the surface, computed as in spawn.
            Vector3 hostSpot = (playerPos + fwd * 12f).normalized * (planet.realRadius + 0.2f);
            Quaternion rot = Quaternion.LookRotation(fwd, up);
            var ppd = new PrebuildData { protoId = (short)hostItem, modelIndex = (short)host.ModelIndex, pos = hostSpot, rot = rot };
            ppd.InitParametersArray(0);
            int hostPp = factory.AddPrebuildDataWithComponents(ppd); // 模拟第 1 个预建造
            if (hostPp <= 0) return "宿主预建造失败";
            // The dispenser goes where a blueprint preview of this host item would mount it,
            // computed from spot, rotation and desc rather than from a built entity.
            Vector3 dispSpot = HostKinds.GetPlacementForPreview(hostItem, hostSpot, rot, desc, ModConfig.ExtraTopOffset.Value).Position;
            var ppd2 = new PrebuildData { protoId = (short)dispItem, modelIndex = (short)disp.ModelIndex, pos = dispSpot, rot = rot };
            ppd2.InitParametersArray(0);
            int dispPp = factory.AddPrebuildDataWithComponents(ppd2); // 模拟第 2 个预建造
            // When the dispenser prebuild fails, the host prebuild is removed so the attempt
            // leaves nothing behind.
            if (dispPp <= 0) { factory.RemovePrebuildWithComponents(hostPp); return "配送器预建造失败"; }
            // Both ends are prebuilds here, so both ids are negated, matching the paste this
            // command simulates.
            factory.WriteObjectConn(-dispPp, 0, false, -hostPp, 13); // 连接线
            var sb = new StringBuilder();
            sb.AppendLine("prebuild host=" + hostPp + " dispenser=" + dispPp + " order=" + order + " top=" + dispSpot.ToString("F2") + " spot=" + hostSpot.ToString("F2"));
            // 按蓝图粘贴的建造顺序实体化两个预建造
            if (order == "dh")
            {
                // In dh order the dispenser becomes an entity while its host is still a prebuild;
                // the middle-state line shows whether it is linked at that point.
                factory.BuildFinally(player, dispPp, true, false);
                sb.AppendLine("→ 配送器先实体化");
                // 此时宿主仍是预建造，看看配送器是否已连接
                int dispE; FindBuilt(factory, dispItem, dispSpot, out dispE);
                sb.AppendLine("  中间态 dispenserEntity=" + dispE + " linked=" + IsDispenserLinked(factory, dispE));
                factory.BuildFinally(player, hostPp, true, false);
                sb.AppendLine("→ 宿主后实体化");
            }
            else
            {
                factory.BuildFinally(player, hostPp, true, false);
                sb.AppendLine("→ 宿主先实体化");
                factory.BuildFinally(player, dispPp, true, false);
                sb.AppendLine("→ 配送器后实体化");
            }
            // Both entities are found afterwards by proto and spot; 0 means not found, and linked
            // then prints n/a.
            int hostE, dispE2; FindBuilt(factory, hostItem, hostSpot, out hostE); FindBuilt(factory, dispItem, dispSpot, out dispE2);
            var d = dispE2 > 0 ? factory.transport.dispenserPool[factory.entityPool[dispE2].dispenserId] : null;
            sb.AppendLine("结果 hostEntity=" + hostE + " dispenserEntity=" + dispE2 +
                " hostStorage=" + (hostE > 0 ? factory.entityPool[hostE].storageId.ToString() : "-") +
                " dispenser.storage=" + (d != null && d.storage != null ? d.storage.id.ToString() : "null") +
                " storage.entity=" + (d != null && d.storage != null ? d.storage.entityId.ToString() : "-") +
                " linked=" + IsDispenserLinked(factory, dispE2));
            return sb.ToString();
        }
        private static void FindBuilt(PlanetFactory f, int protoId, Vector3 pos, out int entityId)
        {
            // Returns the lowest-id live entity of the proto within sqrt(0.5), about 0.71, of pos,
            // or 0.
            entityId = 0; // 按位置 + 类型找刚建成的实体
            for (int i = 1; i < f.entityCursor && i < f.entityPool.Length; i++)
                if (f.entityPool[i].id == i && f.entityPool[i].protoId == protoId && (f.entityPool[i].pos - pos).sqrMagnitude <= 0.5f)
                { entityId = i; break; }
        }
        private static string IsDispenserLinked(PlanetFactory f, int dispenserEntityId)
        {
            // Gives n/a for an invalid entity, a non-dispenser or a missing component; otherwise
            // yes or no from DispenserLinker.IsLinked, plus the storage id, which is 0 when there
            // is none.
            if (dispenserEntityId <= 0 || dispenserEntityId >= f.entityPool.Length) return "n/a";
            int did = f.entityPool[dispenserEntityId].dispenserId; if (did <= 0) return "n/a";
            var d = f.transport.dispenserPool[did];
            return d == null ? "n/a" : (DispenserLinker.IsLinked(f, d) ? "yes" : "no") + "(storage=" + (d.storage != null ? d.storage.id : 0) + ")";
        }
        private static string CmdLinkFix(string[] parts)
        {
            if (parts.Length < 2) return "用法：linkfix <dispenserEntityId>";
            int e = int.Parse(parts[1]);
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            if (e <= 0 || e >= factory.entityPool.Length) return "实体非法";
            // Runs the repair on the dispenser entity, then prints the link state, so the reply
            // shows both what the repair returned and whether the dispenser is linked afterwards.
            bool ok = DispenserLinker.RepairDispenser(factory, e);
            return "RepairDispenser(" + e + ") => " + ok + "，linked=" + IsDispenserLinked(factory, e);
        }
        /// <summary>蓝图补丁逻辑单测：合成一份 [宿主 + 配送器] 蓝图并直接驱动补丁。</summary>
        private static string CmdBpTest(string[] parts)
        {
            // The mode is lower-cased, so asEntity arrives as asentity. battle and miner pick
            // their own host item; every other mode, asentity and unknown words included, uses the
            // normal host item.
            string mode = parts.Length > 1 ? parts[1].ToLowerInvariant() : "normal"; // normal | battle | asEntity
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            int hostItem = mode == "battle" ? 3009 : (mode == "miner" ? 2316 : 2303); // BattleBase / 大矿机 为原生反例
            var host = LDB.items.Select(hostItem); var disp = LDB.items.Select(2107);
            if (host == null || disp == null) return "物品缺失";
            // Both descs prefer the model's prefabDesc over the item's.
            var hostDesc = LDB.models.Select(host.ModelIndex)?.prefabDesc ?? host.prefabDesc;
            var dispDesc = LDB.models.Select(disp.ModelIndex)?.prefabDesc ?? disp.prefabDesc;
            if (hostDesc == null || dispDesc == null) return "PrefabDesc 缺失";
            var sb = new StringBuilder();
            // A fresh paste tool, not tied to the player's build action and with an eight-slot
            // preview pool, is handed straight to the patch methods; nothing is placed in normal
            // and battle modes.
            var tool = new BuildTool_BlueprintPaste();
            ((BuildTool)tool).factory = factory; tool.bpPool = new BuildPreview[8];
            Vector3 up = GameMain.mainPlayer.position.normalized;
            Vector3 fwd = Vector3.ProjectOnPlane(GameMain.mainPlayer.forward, up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.Cross(up, Vector3.right).normalized;
            Vector3 spot = (GameMain.mainPlayer.position + fwd * 14f).normalized * (planet.realRadius + 0.2f);
            Quaternion rot = Quaternion.LookRotation(fwd, up);
            // The host preview gets a made-up negative objId and an Ok condition. The dispenser
            // preview starts as NeedArea, so its condition after the postfix shows what the patch
            // decided.
            var p0 = new BuildPreview { desc = hostDesc, item = host, objId = -600001, lpos = spot, lrot = rot, bpgpuiModelId = 1, condition = EBuildCondition.Ok };
            var p1 = new BuildPreview { desc = dispDesc, item = disp, lpos = spot, lrot = rot, bpgpuiModelId = 1, condition = EBuildCondition.NeedArea };
            int hostId = 0;
            try
            {
                // asentity builds a real host entity and gives the pool only the dispenser
                // preview, at that entity's mount point and with no input link, so the patch must
                // find the host by position. The finally below removes that entity only if it is
                // still live.
                if (mode == "asentity")
                {
                    var ed = new EntityData { protoId = (short)hostItem, modelIndex = (short)host.ModelIndex, pos = spot, rot = rot, alt = spot.magnitude, localized = true };
                    hostId = factory.AddEntityDataWithComponents(ed, 0);
                    if (hostId <= 0) return "BPTEST asEntity: 宿主实体生成失败";
                    p1.lpos = HostKinds.GetPlacement(factory, hostId, ModConfig.ExtraTopOffset.Value).Position; // 配送器落点取宿主的挂载位置
                    p1.condition = EBuildCondition.NeedArea;
                    tool.bpPool[0] = p1; tool.bpCursor = 1;
                }
                else
                {
                    // The other modes link the dispenser preview to the host preview through
                    // input, placed with the preview placement for the host item.
                    p0.lpos = spot;
                    var hostPlacement = HostKinds.GetPlacementForPreview(p0.item.ID, spot, rot, p0.desc, ModConfig.ExtraTopOffset.Value);
                    p1.lpos = hostPlacement.Position;
                    p1.lrot = hostPlacement.Rotation;
                    p1.input = p0;
                    tool.bpPool[0] = p0; tool.bpPool[1] = p1; tool.bpCursor = 2;
                }
                bool result = false;
                // result starts false and is passed by ref, so the printed result is whatever the
                // postfix left in it.
                Patches.PatchBlueprint.CheckBuildConditions_Postfix(tool, ref result);
                sb.AppendLine("mode=" + mode + " → condition=" + p1.condition + " inputObjId=" + p1.inputObjId + " inputFromSlot=" + p1.inputFromSlot + " inputToSlot=" + p1.inputToSlot + " result=" + result);
                if (mode == "battle")
                {
                    // battle also runs the CreatePrebuilds prefix and postfix back to back,
                    // reporting whether input was cleared in between and then restored to the same
                    // host preview object.
                    Patches.PatchBlueprint.CreatePrebuilds_Prefix(tool);
                    sb.AppendLine("CreatePrebuilds 前缀后：input=" + (p1.input == null ? "null" : "非空") + " inputObjId=" + p1.inputObjId);
                    Patches.PatchBlueprint.CreatePrebuilds_Postfix();
                    sb.AppendLine("CreatePrebuilds 后置后：input=" + (p1.input == null ? "null" : "已恢复") + " (恢复同一对象=" + (p1.input == p0) + ")");
                }
                if (mode == "asentity") sb.AppendLine("期望宿主=" + hostId + " → " + (p1.inputObjId == hostId ? "PASS 按坐标找到宿主" : "FAIL 未找到宿主"));
            }
            finally { if (hostId > 0 && hostId < factory.entityPool.Length && factory.entityPool[hostId].id == hostId) factory.RemoveEntityWithComponents(hostId, true); }
            return sb.ToString();
        }

        /// <summary>生成一个物品实体（用于多配送器压测），返回实体 id。</summary>
        private static bool TrySpawnAt(PlanetFactory f, int itemId, Vector3 spot, Quaternion rot, int recipeId, out int eid)
        {
            // Same creation as spawn but at a given position and rotation; returns false for an
            // unknown item or a failed creation, and sets a recipe only on assembler entities.
            eid = 0;
            var proto = LDB.items.Select(itemId);
            if (proto == null) return false;
            var ed = new EntityData { protoId = (short)itemId, modelIndex = (short)proto.ModelIndex, pos = spot, rot = rot, alt = spot.magnitude, localized = true };
            eid = f.AddEntityDataWithComponents(ed, 0);
            if (eid <= 0) return false;
            if (recipeId > 0 && f.entityPool[eid].assemblerId > 0)
                f.factorySystem.assemblerPool[f.entityPool[eid].assemblerId].SetRecipe(recipeId, f.entitySignPool);
            return true;
        }

        /// <summary>给宿主挂一个配送器（走预建造+玩家实体化流程），返回配送器实体 id。</summary>
        private static bool TryAttachAt(PlanetFactory f, int hostId, int itemId, out int dispEntity)
        {
            // Same prebuild, link and BuildFinally steps as attach, but silent and with the looser
            // 0.71 search radius; returns false when no matching entity turns up.
            dispEntity = 0;
            var item = LDB.items.Select(itemId);
            if (item == null) return false;
            // GetPlacement is called twice, once for the position and once for the rotation.
            Vector3 spot = HostKinds.GetPlacement(f, hostId, ModConfig.ExtraTopOffset.Value).Position;
            Quaternion rot = HostKinds.GetPlacement(f, hostId, ModConfig.ExtraTopOffset.Value).Rotation;
            var ppData = new PrebuildData { protoId = (short)itemId, modelIndex = (short)item.ModelIndex, pos = spot, rot = rot };
            ppData.InitParametersArray(0);
            int ppId = f.AddPrebuildDataWithComponents(ppData);
            if (ppId <= 0) return false;
            f.WriteObjectConn(-ppId, 0, false, hostId, 13);
            f.BuildFinally(GameMain.mainPlayer, ppId, true, false);
            for (int i = 1; i < f.entityCursor && i < f.entityPool.Length; i++)
            {
                if (f.entityPool[i].id == i && f.entityPool[i].protoId == itemId
                    && (f.entityPool[i].pos - spot).sqrMagnitude <= 0.5f)
                { dispEntity = i; return true; }
            }
            return false;
        }

        /// <summary>
        /// 多配送器压力搭建：N 台供给宿主（制造台）各挂一个配送器，统一供给一个需求宿主（储物仓）。
        /// 验收：总投放量守恒；在途归零。
        /// </summary>
        private static string CmdStress(string[] parts)
        {
            // The host count is clamped to 1 to 24: "stress 30" builds 24 and "stress 0" builds 1.
            int hosts = parts.Length > 1 ? int.Parse(parts[1]) : 6;
            if (hosts < 1) hosts = 1;
            if (hosts > 24) hosts = 24;
            int producedEach = parts.Length > 2 ? int.Parse(parts[2]) : 100;
            // filter is kept as text for setproduced and parsed to an int below, after the lists
            // are cleared, so a non-numeric value throws at that point.
            string filter = parts.Length > 3 ? parts[3] : "1101";

            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            var player = GameMain.mainPlayer;
            Vector3 up = player.position.normalized;
            Vector3 fwd = Vector3.ProjectOnPlane(player.forward, up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.Cross(up, Vector3.right).normalized;
            Vector3 right = Vector3.Cross(up, fwd).normalized;

            // The previous run's lists and ids are cleared, but its entities stay in the world and
            // still count in the demand-side sums.
            _stressHosts.Clear(); _stressSupplies.Clear(); _stressStorage = 0; _stressDemand = 0;
            _stressProducedEach = producedEach;
            int filterItem = int.Parse(filter);
            _stressFilter = filterItem;
            // The baseline is measured only on the first run; later runs only add their injections
            // to the total.
            if (!_stressHasBaseline)
            {
                // 基线只在第一次压测时记录，之后每次压测的注入量累加。
                _stressBaselineStore = SumDemandStoreItems(factory, filterItem);
                _stressAccumulated = 0L;
                _stressHasBaseline = true;
            }
            var sw = Stopwatch.StartNew();
            var sb = new StringBuilder();
            for (int k = 0; k < hosts; k++)
            {
                // 供给宿主：扇形分布在玩家前方；它们都供给同一个压测物品。
                float spread = hosts == 1 ? 0f : (((float)k / (hosts - 1)) - 0.5f) * 1.6f;
                // spread runs from -0.8 to 0.8 across the hosts: with 6 hosts k=0 gives -0.8, k=2
                // gives -0.16 and k=5 gives 0.8, and a single host sits straight ahead.
                Vector3 dir = (fwd + right * spread).normalized;
                // The distance cycles 10, 12, 14 with k % 3, so adjacent hosts are staggered in
                // depth.
                Vector3 hostSpot = (player.position + dir * (10f + (k % 3) * 2f)).normalized * (planet.realRadius + 0.2f);
                Quaternion hostRot = Quaternion.LookRotation(dir, up);
                // A host that fails to spawn or attach is logged and left out of both lists, which
                // keeps the two lists index-aligned.
                if (!TrySpawnAt(factory, 2303, hostSpot, hostRot, 1, out int hostE)) { sb.AppendLine("host " + k + " 生成失败"); continue; }
                if (!TryAttachAt(factory, hostE, 2107, out int suppE)) { sb.AppendLine("host " + hostE + " 挂载失败"); continue; }
                _stressHosts.Add(hostE); _stressSupplies.Add(suppE);
            }
            // Only the hosts that were built count: 6 of them at 100 each add 600 to the total.
            _stressAccumulated += (long)_stressSupplies.Count * producedEach;
            // 需求宿主：一个储物仓接收压测物品。
            Vector3 storeDir = (fwd - right * 0.2f).normalized;
            Vector3 storeSpot = (player.position + storeDir * 20f).normalized * (planet.realRadius + 0.2f);
            Quaternion storeRot = Quaternion.LookRotation(storeDir, up);
            // The storage gets no recipe, and a dispenser is attached only when the storage
            // spawned.
            if (TrySpawnAt(factory, 2102, storeSpot, storeRot, 0, out _stressStorage))
                TryAttachAt(factory, _stressStorage, 2107, out _stressDemand);

            // 先创建并连接配送器，再设置筛选/模式/电量/运输机。
            for (int k = 0; k < _stressSupplies.Count; k++)
            {
                int eid = _stressSupplies[k];
                int did = factory.entityPool[eid].dispenserId;
                if (did > 0)
                {
                    // Each supplier gets the filter through SetDispenserFilter, Supply mode, auto
                    // replenish, ten idle couriers and 25000000 energy, then its host's produced
                    // counter for the filter item is set to producedEach.
                    factory.transport.SetDispenserFilter(did, filterItem);
                    var d = factory.transport.dispenserPool[did];
                    if (d != null)
                    {
                        d.storageMode = EStorageDeliveryMode.Supply;
                        d.courierAutoReplenish = true;
                        d.idleCourierCount = 10;
                        d.energy = 25000000L;
                        CmdSetProduced(new[] { "setproduced", _stressHosts[k].ToString(), filter, producedEach.ToString() });
                    }
                }
            }
            // The demand end is set up the same way in Demand mode, with no produced counter.
            if (_stressDemand > 0)
            {
                int did = factory.entityPool[_stressDemand].dispenserId;
                if (did > 0)
                {
                    factory.transport.SetDispenserFilter(did, filterItem);
                    var d = factory.transport.dispenserPool[did];
                    if (d != null)
                    {
                        d.storageMode = EStorageDeliveryMode.Demand;
                        d.courierAutoReplenish = true;
                        d.idleCourierCount = 10;
                        d.energy = 25000000L;
                    }
                }
            }
            // Pairing is refreshed once, after every dispenser has been configured.
            CmdRefresh();
            sw.Stop();
            // _stressStart marks when setup finished; stresscheck reports the seconds since then.
            _stressStart = DateTime.Now;
            sb.AppendLine("STRESS SETUP done in " + sw.ElapsedMilliseconds + " ms");
            sb.AppendLine("  hosts=" + _stressHosts.Count + " supplies=" + _stressSupplies.Count
                + " storage=" + _stressStorage + " demand=" + _stressDemand);
            // linked counts the suppliers that DispenserLinker reports as linked right after the
            // refresh.
            int linked = 0;
            for (int k = 0; k < _stressSupplies.Count; k++)
            {
                int did = factory.entityPool[_stressSupplies[k]].dispenserId;
                var d = did > 0 ? factory.transport.dispenserPool[did] : null;
                if (d != null && DispenserLinker.IsLinked(factory, d)) linked++;
            }
            sb.AppendLine("  linked=" + linked + "/" + _stressSupplies.Count + " virtualStorages=" + CountVirtualHosts(factory));
            // expectedItems uses the hosts actually built in this run.
            sb.AppendLine("  expectedItems=" + (_stressHosts.Count * producedEach));
            return sb.ToString();
        }

        private static int CountVirtualHosts(PlanetFactory f)
        {
            // Counts live entities below the cursor that have a storage and whose HostKinds class
            // is virtual.
            int n = 0;
            for (int i = 1; i < f.entityCursor && i < f.entityPool.Length; i++)
                if (f.entityPool[i].id == i && f.entityPool[i].storageId > 0
                    && HostKinds.IsVirtual(HostKinds.Classify(f, i))) n++;
            return n;
        }

        /// <summary>
        /// 需求端配送器所挂仓储里的物品总数。
        /// 过滤 0 = 统计全部物品。
        /// </summary>
        private static long SumDemandStoreItems(PlanetFactory f, int filter)
        {
            // Scans the whole dispenser pool, not only the stress ones, and adds the filter item's
            // grid counts from the storage of each live demand-mode dispenser; filter 0 sums every
            // item.
            long total = 0;
            var pool = f.transport?.dispenserPool;
            if (pool == null) return 0;
            for (int i = 1; i < pool.Length; i++)
            {
                var d = pool[i];
                if (d == null || d.id != i || d.storageMode != EStorageDeliveryMode.Demand)
                    continue;
                var st = d.storage;
                if (st == null)
                    continue;
                for (int g = 0; g < st.size; g++)
                    if (filter == 0 || st.grids[g].itemId == filter)
                        total += st.grids[g].count;
            }
            return total;
        }

        /// <summary>供给端已产出但尚未送出的量。filter=0 为全部物品。</summary>
        private static long SumProducedLeft(PlanetFactory f, int filter)
        {
            // For each live supply-mode dispenser, reads the assembler component of the entity
            // recorded as its entityId, and sums the produced counts of matching products.
            long total = 0;
            var pool = f.transport?.dispenserPool;
            if (pool == null) return 0;
            for (int i = 1; i < pool.Length; i++)
            {
                var d = pool[i];
                if (d == null || d.id != i || d.entityId <= 0)
                    continue;
                if (d.storageMode != EStorageDeliveryMode.Supply)
                    continue;
                if (d.entityId >= f.entityPool.Length) continue;
                int asm = f.entityPool[d.entityId].assemblerId;
                if (asm <= 0) continue;
                var a = f.factorySystem.assemblerPool[asm];
                if (a.recipeExecuteData?.products == null || a.produced == null) continue;
                var products = a.recipeExecuteData.products;
                for (int k = 0; k < products.Length && k < a.produced.Length; k++)
                    if (filter == 0 || products[k] == filter)
                        total += a.produced[k];
            }
            return total;
        }

        /// <summary>全部配送器在途快递 + holdup 中的件数。</summary>
        private static long SumInFlightItems(PlanetFactory f)
        {
            // Counts items on working couriers, the first workCourierCount entries, and in the
            // holdup package, the first holdupItemCount entries, across every live dispenser, with
            // no item filter.
            long total = 0;
            var pool = f.transport?.dispenserPool;
            if (pool == null) return 0;
            for (int i = 1; i < pool.Length; i++)
            {
                var d = pool[i];
                if (d == null || d.id != i)
                    continue;
                if (d.workCourierDatas != null)
                    for (int k = 0; k < d.workCourierCount && k < d.workCourierDatas.Length; k++)
                        total += d.workCourierDatas[k].itemCount;
                if (d.holdupPackage != null)
                    for (int k = 0; k < d.holdupItemCount && k < d.holdupPackage.Length; k++)
                        total += d.holdupPackage[k].count;
            }
            return total;
        }

        /// <summary>
        /// 压测验收：
        /// 守恒恒等式：实收（需求端当前储物 - 基线）+ 产出剩余 + 在途 = 累计注入；
        /// 且没有工作中的运输机时判定通过。物品过滤固定为压测物品。
        /// </summary>
        private static string CmdStressCheck()
        {
            if (_stressStart == default(DateTime))
                return "尚未执行 stress";
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            // The item is the filter the last stress run used.
            int filter = _stressFilter;

            long store = SumDemandStoreItems(factory, filter);
            long produced = SumProducedLeft(factory, filter);
            long inflight = SumInFlightItems(factory);

            // Link and courier counts cover only stress suppliers whose host entity is still live.
            int linked = 0, workCour = 0, idleCour = 0;
            for (int k = 0; k < _stressSupplies.Count; k++)
            {
                int host = _stressHosts[k];
                if (host <= 0 || host >= factory.entityPool.Length || factory.entityPool[host].id != host)
                    continue;
                int did = _stressSupplies[k] < factory.entityPool.Length ? factory.entityPool[_stressSupplies[k]].dispenserId : 0;
                var d = did > 0 ? factory.transport.dispenserPool[did] : null;
                if (d == null) continue;
                if (DispenserLinker.IsLinked(factory, d)) linked++;
                workCour += d.workCourierCount;
                idleCour += d.idleCourierCount;
            }

            // Worked check: baseline 40 and store 440 give delivered 400; with 150 produced left
            // and 50 in flight the sum is 600, which must equal the accumulated 600, and PASS also
            // needs zero working couriers among the stress suppliers. Otherwise the result is
            // PENDING.
            long delivered = store - _stressBaselineStore;
            long conservation = delivered + produced + inflight;
            bool ok = conservation == _stressAccumulated && workCour == 0;

            var sb = new StringBuilder();
            sb.AppendLine("STRESS CHECK +" + (int)(DateTime.Now - _stressStart).TotalSeconds + "s");
            sb.AppendLine("  基线储物=" + _stressBaselineStore + " 当前储物=" + store + " 实收=" + delivered + " / 累计注入=" + _stressAccumulated);
            sb.AppendLine("  producedLeft=" + produced + " inFlightOrHoldup=" + inflight
                + " 守恒=" + conservation + "/" + _stressAccumulated);
            sb.AppendLine("  linked=" + linked + "/" + _stressSupplies.Count
                + " workCouriers=" + workCour + " idleCouriers=" + idleCour
                + " entityCursor=" + factory.entityCursor + " storageCursor=" + factory.factoryStorage.storageCursor
                + " dispenserCursor=" + factory.transport.dispenserCursor
                + " virtualStorages=" + CountVirtualHosts(factory));
            sb.AppendLine("  判定=" + (ok ? "PASS（物品守恒且无在途）" : "PENDING（在途/尚未收敛）"));
            return sb.ToString();
        }

        /// <summary>
        /// 按实体 id 找配送器组件（无效时返回 null）。
        /// </summary>
        private static DispenserComponent FindDispenserByEntity(PlanetFactory f, int entityId)
        {
            // Every index is range-checked, and the component must report its own slot id,
            // otherwise null is returned.
            if (f == null || f.entityPool == null || f.transport?.dispenserPool == null)
                return null;
            if (entityId <= 0 || entityId >= f.entityPool.Length)
                return null;
            int did = f.entityPool[entityId].dispenserId;
            if (did <= 0 || did >= f.transport.dispenserPool.Length)
                return null;
            var d = f.transport.dispenserPool[did];
            return d != null && d.id == did ? d : null;
        }

        /// <summary>
        /// 模拟「检视物体」（走游戏自己的 OnPlayerInspecteeChange），
        /// 然后报告当前打开了哪些窗口。
        /// </summary>
        private static string CmdInspect(string[] parts)
        {
            if (parts.Length < 2) return "用法：inspect <entityId>";
            int eid = int.Parse(parts[1]);
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            if (eid <= 0 || eid >= factory.entityPool.Length || factory.entityPool[eid].id != eid)
                return "实体非法";
            var ui = UIRoot.instance?.uiGame;
            if (ui == null) return "UIGame 未就绪";
            try
            {
                // OnPlayerInspecteeChange(EObjectType type, int id)
                var m = AccessTools.Method(typeof(UIGame), "OnPlayerInspecteeChange");
                if (m == null) return "找不到 OnPlayerInspecteeChange";
                // Called through reflection with EObjectType.Entity and the id; reflection wraps
                // thrown errors, so the inner exception's message is reported.
                m.Invoke(ui, new object[] { EObjectType.Entity, eid });
            }
            catch (Exception e) { return "inspect 调用异常：" + (e.InnerException ?? e).Message; }

            var sb = new StringBuilder();
            sb.AppendLine("inspect entity=" + eid + " kind=" + HostKinds.Classify(factory, eid)
                + " storageId=" + factory.entityPool[eid].storageId
                + " assemblerId=" + factory.entityPool[eid].assemblerId);
            // Window flags are read immediately after the call.
            var aw = ui.assemblerWindow;
            sb.AppendLine("  windows: assembler=" + (aw != null && aw.active)
                + " storage=" + (ui.storageWindow != null && ui.storageWindow.active)
                + " dispenser=" + (ui.dispenserWindow != null && ui.dispenserWindow.active)
                + " miner=" + (ui.minerWindow != null && ui.minerWindow.active)
                + " station=" + (ui.stationWindow != null && ui.stationWindow.active)
                + " lab=" + (ui.labWindow != null && ui.labWindow.active));
            if (aw != null && aw.active)
                sb.AppendLine("  assemblerWindow.assemblerId=" + aw.assemblerId);
            return sb.ToString();
        }

        /// <summary>
        /// 模拟玩家点「猜/推荐 ID」：直接调用 DispenserComponent.GuessFilter（无 UI）。
        /// </summary>
        private static string CmdGuess(string[] parts)
        {
            if (parts.Length < 2) return "用法：guess <dispenserEntityId>";
            int eid = int.Parse(parts[1]);
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            var d = FindDispenserByEntity(factory, eid);
            if (d == null) return "实体 " + eid + " 不是配送器";
            int before = d.filter;
            // BeginExplicit and EndExplicit bracket the call in try/finally, so the explicit state
            // ends even when GuessFilter throws.
            Patches.PatchGuessFilter.BeginExplicit();
            try { d.GuessFilter(factory); }
            finally { Patches.PatchGuessFilter.EndExplicit(); }
            // hostKind is classified from the entity of the storage below the dispenser's storage,
            // or from -1 when there is none.
            return "guess dispenser=" + d.id + " filter " + before + " → " + d.filter
                + " mode=" + d.storageMode + " hostKind=" + HostKinds.Classify(factory,
                    d.storage != null && d.storage.bottomStorage != null ? d.storage.bottomStorage.entityId : -1);
        }

        /// <summary>
        /// 经过真实的配送器窗口 UI（OnGuessFilterButtonClick）。拿来对比 GuessFilter 直调
        /// 的行为差异（窗口按 _dispenserId 绑定的组件工作）。
        /// </summary>
        private static string CmdGuessButton(string[] parts)
        {
            if (parts.Length < 2) return "用法：guessbtn <dispenserEntityId>";
            int eid = int.Parse(parts[1]);
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            var d = FindDispenserByEntity(factory, eid);
            if (d == null) return "实体 " + eid + " 不是配送器";
            var win = UIRoot.instance?.uiGame?.dispenserWindow;
            if (win == null) return "配送器窗口未就绪";
            try
            {
                // The window's private _dispenserId, factory and transport are set without opening
                // the window, and they stay set afterwards.
                AccessTools.FieldRefAccess<UIDispenserWindow, int>("_dispenserId").Invoke(win) = d.id;
                win.factory = factory; win.transport = factory.transport;
                var m = AccessTools.Method(typeof(UIDispenserWindow), "OnGuessFilterButtonClick");
                if (m == null) return "找不到 OnGuessFilterButtonClick";
                int before = d.filter;
                // The click handler is called by reflection with the argument 0; the filter is
                // read before and after it.
                m.Invoke(win, new object[] { 0 });
                return "guessbtn dispenser=" + d.id + " filter " + before + " → " + d.filter
                    + " mode=" + d.storageMode;
            }
            catch (Exception e) { return "guessbtn 异常：" + (e.InnerException ?? e).Message; }
        }
        private static string CmdMdInfo(string[] parts)
        {
            var sb = new StringBuilder();
            // Without an entity argument only the bridge flags are printed.
            sb.AppendLine("MultipleDelivery pluginLoaded=" + MultipleDeliveryBridge.PluginLoaded
                + " available=" + MultipleDeliveryBridge.IsAvailable
                + " guid=" + MultipleDeliveryBridge.PluginGuid);
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory != null && parts.Length > 1)
            {
                int eid = int.Parse(parts[1]);
                var d = FindDispenserByEntity(factory, eid);
                if (d == null) return sb + "实体 " + eid + " 不是配送器";
                // Side filters are looked up by planet id and dispenser component id; null means
                // this dispenser has no entry.
                int[] sides = MultipleDeliveryBridge.GetSideFilters(factory.planet.id, d.id);
                sb.AppendLine("dispenser=" + d.id + " vanillaFilter=" + d.filter
                    + " sideFilters=" + (sides == null ? "null(不在MD侧表)" : string.Join(",", sides)));
            }
            return sb.ToString();
        }

        private static string CmdRecipes(string[] parts)
        {
            int filterType = -1;
            int limit = 60;
            // int.TryParse sets 0 on failure, so a non-numeric type filters recipe type 0, and a
            // bad limit becomes 0, which prints "..." at once.
            if (parts.Length > 1) int.TryParse(parts[1], out filterType);
            if (parts.Length > 2) int.TryParse(parts[2], out limit);
            var sb = new StringBuilder();
            int n = 0;
            foreach (var r in LDB.recipes.dataArray)
            {
                if (r == null) continue;
                if (filterType >= 0 && (int)r.Type != filterType) continue;
                // When the limit is hit, n ends one above it, so "recipes -1 10" on a longer list
                // reports count=11.
                if (n++ >= limit) { sb.AppendLine("..."); break; }
                sb.AppendLine("  recipe " + r.ID + " [" + r.Type + "(" + (byte)r.Type + ")] " + r.name
                    + " | items=" + JoinInts(r.Items) + " -> results=" + JoinInts(r.Results));
            }
            return "recipes type=" + (filterType < 0 ? "all" : filterType.ToString()) + " count=" + n + "\n" + sb;
        }

        private static string CmdRecipeInfo(string[] parts)
        {
            if (parts.Length < 2) return "用法：recipeinfo <recipeId>";
            int id = int.Parse(parts[1]);
            var r = LDB.recipes.Select(id);
            // An unknown id is reported instead of printing fields.
            if (r == null) return "未知配方 " + id;
            return "recipe " + r.ID + " [" + r.Type + "(" + (byte)r.Type + ")] " + r.name
                + "\n  Items=" + JoinInts(r.Items)
                + " ItemCounts=" + JoinInts(r.ItemCounts)
                + "\n  Results=" + JoinInts(r.Results)
                + " ResultCounts=" + JoinInts(r.ResultCounts)
                + "\n  TimeSpend=" + r.TimeSpend;
        }
        private static string CmdBpCopy(string[] parts)
        {
            // bpcopy <hostEntityId> [all|disp]：
            //   bpcopy <host>           复制宿主 + 其配送器
            //   bpcopy <host> disp      只复制挂在宿主仓储上的配送器（不含宿主）
            if (parts.Length < 2) return "用法：bpcopy <hostEntityId> [all|disp]";
            int host = int.Parse(parts[1]);
            // all is true when the third argument is disp; then the host is left out and only its
            // dispensers are copied.
            bool all = parts.Length > 2 && parts[2].ToLowerInvariant() == "disp";
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            if (host <= 0 || host >= factory.entityPool.Length || factory.entityPool[host].id != host)
                return "实体非法";

            var ab = GameMain.mainPlayer.controller.actionBuild;
            if (ab == null || ab.blueprintCopyTool == null) return "蓝图复制工具不可用";
            var tool = ab.blueprintCopyTool;

            // 选中集合 = 宿主 + 挂载其仓储的配送器实体
            var sel = new List<int>();
            if (!all) sel.Add(host);
            // Dispensers are matched by a storageId equal to the host's storage, so a host without
            // storage contributes no dispensers.
            int storeId = factory.entityPool[host].storageId;
            if (storeId > 0 && factory.transport != null && factory.transport.dispenserPool != null)
            {
                var pool = factory.transport.dispenserPool;
                for (int i = 1; i < factory.transport.dispenserCursor && i < pool.Length; i++)
                {
                    var d = pool[i];
                    if (d == null || d.id != i || d.storageId != storeId) continue;
                    int eid = d.entityId;
                    if (eid <= 0 || eid >= factory.entityPool.Length || factory.entityPool[eid].id != eid) continue;
                    if (!sel.Contains(eid)) sel.Add(eid);
                }
            }
            // The selection is empty only in the disp form when no dispenser matched.
            if (sel.Count == 0) return "没有可复制的实体（宿主没有配送器时用 all 参数）";

            tool.planet = planet; tool.factory = factory;
            tool.selectedObjIds.Clear();
            for (int i = 0; i < sel.Count; i++) tool.selectedObjIds.Add(sel[i]);
            tool.selectReforms = false;
            // divideLineRad is set just below the host's longitude, and reforms are not selected.
            tool.divideLineRad = BlueprintUtils.GetLongitudeRad(factory.entityPool[host].pos.normalized) - 0.01f;

            // A fresh blueprint is generated from the selection, and the buffer keeps the tool's
            // blueprint object.
            tool.blueprint = BlueprintData.CreateNew();
            bool ok = tool.GenerateBlueprintData();
            if (!ok) return "蓝图生成失败（选择集为空）";
            _bpCopied = tool.blueprint;
            // Offsets are rebased on the first building before the buffer is used anywhere else.
            NormalizeBlueprintGeometry(_bpCopied);
            var sb = new StringBuilder();
            sb.AppendLine("bpcopy ok ids=" + sel.Count + " [" + JoinInts(sel.ToArray()) + "]");
            sb.Append(DescribeBlueprint(_bpCopied));
            return sb.ToString();
        }
        private static string CmdBpPaste(string[] parts)
        {
            // bppaste [dist=20] [aimHostId]：把缓冲蓝图粘贴到玩家前方或指定宿主位置
            if (_bpCopied == null) return "先执行 bpcopy <hostEntityId>";
            var planet = GameMain.mainPlayer?.planetData; var factory = planet?.factory;
            if (factory == null) return "无工厂";
            var ab = GameMain.mainPlayer.controller.actionBuild;
            if (ab == null || ab.blueprintPasteTool == null) return "蓝图粘贴工具不可用";
            var tool = ab.blueprintPasteTool;
            var player = GameMain.mainPlayer;

            // 准备原生工具字段
            EnsurePasteToolState(tool);

            // 粘贴到玩家前方的地面点；第 2 个参数为宿主 entityId 时用其位置
            float dist = 20f;
            // A non-numeric distance becomes 0 through TryParse, which pastes at the player's
            // position.
            if (parts.Length > 1) float.TryParse(parts[1], out dist);
            Vector3 pPos = player.position;
            Vector3 upP = pPos.normalized;
            Vector3 fwdP = Vector3.ProjectOnPlane(player.forward, upP).normalized;
            if (fwdP.sqrMagnitude < 0.01f) fwdP = Vector3.Cross(upP, Vector3.right).normalized;
            // The ground point is snapped with planet.aux.Snap.
            Vector3 ground = planet.aux.Snap(pPos + fwdP * dist, true);
            int aimHost = 0;
            if (parts.Length > 2) int.TryParse(parts[2], out aimHost);
            bool hasAim = aimHost > 0 && aimHost < factory.entityPool.Length
                && factory.entityPool[aimHost].id == aimHost;
            // A valid aim host replaces the ground point with that entity's position, without
            // snapping.
            if (hasAim) ground = factory.entityPool[aimHost].pos; // 基座地面位置

            tool.planet = planet; tool.factory = factory;
            tool.blueprint = _bpCopied;
            // The tool is driven with fixed settings: cursor valid, every cast and target point on
            // the ground, yaw 0, anchor type 0, no dragging, no reforms and quick paste.
            tool.cursorValid = true;
            tool.castGroundPosSnapped = ground;
            tool.castGroundPos = ground;
            tool.cursorTarget = ground;
            tool.yaw = 0f;
            tool.anchorType = 0;
            tool.isDragging = false;
            tool.useReforms = false;
            tool.quickPaste = true;
            // Work arrays are allocated only when null: 15 cursor dots and 64 entries each for
            // grat boxes and their conditions.
            if (tool.dotsSnapped == null) tool.dotsSnapped = new Vector3[15];
            if (tool.bpGratBoxArr == null) tool.bpGratBoxArr = new BPGratBox[64];
            if (tool.bpGratBoxConditionArr == null) tool.bpGratBoxConditionArr = new IntVector4[64];

            var sb = new StringBuilder();
            sb.AppendLine("bppaste ground=" + ground.ToString("F2")
                + (hasAim ? " (host " + aimHost + " 基座)" : "")
                + " blueprint=" + _bpCopied.buildings.Length + "b"
                + " cursorOffset=(" + _bpCopied.cursorOffset_x + "," + _bpCopied.cursorOffset_y + ")");

            // 按目标地面点计算蓝图光标位置
            tool.dotsSnapped[0] = BlueprintUtils.RecalculateCursorPos(ground, 0f, _bpCopied, 0, tool.segment);
            // The cursor point for the ground is computed from the blueprint with yaw 0, then
            // SnapTropic adjusts that single dot.
            tool.dotsCursor = 1;
            BlueprintUtils.SnapTropic(ab, _bpCopied, tool.dotsSnapped, 1, 0f, tool.segment);

            // 把玩家指令状态/目标置回目标地面点
            var pc = GameMain.mainPlayer.controller;
            // The controller's command state, target and test point are set to the ground point,
            // and stage is reset on both the player controller and the tool's controller.
            pc.cmd.state = 1; pc.cmd.target = ground; pc.cmd.test = ground; pc.cmd.stage = 0;
            ((BuildTool)tool).controller.cmd.stage = 0;

            tool.DeterminePreviewsPrestage(true, false);
            // 宿主预览落点与目标地面偏差较大时，平移光标点后重新生成预览
            int hostPreview = FindHostPreviewIndex(tool);
            // When the host preview lands more than 0.5 (squared 0.25) from the ground point, the
            // cursor dot is shifted by the difference and previews are rebuilt once. Example: a
            // preview 0.8 off gives 0.64 > 0.25 and one shift.
            if (hostPreview >= 0)
            {
                var hp = tool.bpPool[hostPreview];
                Vector3 delta = ground - hp.lpos;
                if (delta.sqrMagnitude > 0.25f)
                {
                    tool.dotsSnapped[0] += delta;
                    tool.DeterminePreviewsPrestage(true, false);
                    sb.AppendLine("aim adjust delta=" + delta.ToString("F2"));
                }
            }

            // Ok previews and all others are counted only for the report.
            int noteOk = 0, noteBad = 0;
            for (int k = 0; k < tool.bpCursor && k < tool.bpPool.Length; k++)
            {
                var pv = tool.bpPool[k];
                if (pv == null) continue;
                sb.AppendLine("  preview[" + k + "] item=" + (pv.item != null ? pv.item.ID : 0)
                    + " cond=" + pv.condition + " lpos=" + pv.lpos.ToString("F2")
                    + (pv.input != null ? " inputItem=" + (pv.input.item != null ? pv.input.item.ID : 0) : "")
                    + (pv.inputObjId != 0 ? " inputObjId=" + pv.inputObjId : ""));
                if (pv.condition == EBuildCondition.Ok) noteOk++; else noteBad++;
            }
            sb.AppendLine("previews: ok=" + noteOk + " other=" + noteBad + " bpCursor=" + tool.bpCursor);

            // 记下粘贴前已有的实体
            var existingKnown = new HashSet<int>(); int cursor = factory.entityCursor;
            // Live entity ids are recorded before building, so the report below lists only
            // entities added by this paste.
            for (int i = 0; i < cursor && i < factory.entityPool.Length; i++)
                if (factory.entityPool[i].id == i) existingKnown.Add(i);

            // 临时激活碰撞器再校验，校验后还原。
            try { tool.UpdateCollidersForCursor(); } catch { }
            // Colliders are activated for CheckBuildConditions and deactivated afterwards; errors
            // in those steps are logged or ignored rather than stopping the paste.
            try { tool.ActiveColliders(ab.model); }
            catch (Exception e) { sb.AppendLine("ActiveColliders ex: " + e.Message); }
            bool condOk = tool.CheckBuildConditions();
            try { tool.DeactiveColliders(ab.model); } catch { }
            sb.AppendLine("CheckBuildConditions=" + condOk);
            for (int k = 0; k < tool.bpCursor && k < tool.bpPool.Length; k++)
            {
                var pv = tool.bpPool[k];
                if (pv != null)
                    sb.AppendLine("  post-cond[" + k + "] item=" + (pv.item != null ? pv.item.ID : 0)
                        + " cond=" + pv.condition + " objId=" + pv.objId
                        + (pv.inputObjId != 0 ? " inputObjId=" + pv.inputObjId : "")
                        + (pv.input != null ? " inputPrev" : ""));
            }
            // CreatePrebuilds runs whatever the check returned; each preview that got a negative
            // objId with condition Ok or AlreadyCovered is then finished by the player.
            tool.CreatePrebuilds();
            int built = 0, skipped = 0;
            for (int k = 0; k < tool.bpCursor && k < tool.bpPool.Length; k++)
            {
                var pv = tool.bpPool[k];
                if (pv != null && pv.objId < 0)
                {
                    // 只建成功/已有的预览
                    if (pv.condition != EBuildCondition.Ok && pv.condition != EBuildCondition.AlreadyCovered)
                    {
                        skipped++;
                        continue;
                    }
                    // A build that throws is counted as skipped, and the loop goes on to the next
                    // preview.
                    try { factory.BuildFinally(player, -pv.objId, false, false); built++; }
                    catch (Exception e) { skipped++; sb.AppendLine("build ex: " + e.GetType().Name + " " + e.Message); }
                }
            }
            sb.AppendLine("build: built=" + built + " skipped/failed=" + skipped);

            // 建造完成后标记物理碰撞需要刷新
            var physics = planet.physics;
            if (physics != null)
            {
                // The planet physics is marked dirty after building; an exception from that call
                // is ignored.
                try { physics.SetPlanetPhysicsColliderDirty(); }
                catch { /* 版本差异吞掉 */ }
            }

            // 报告新增实体（宿主/配送器是否按预期落地且配送器绑定到仓储）
            int newAfter = 0;
            // New live entities with a positive proto are reported, with their storage, assembler
            // and dispenser ids.
            for (int i = 0; i < factory.entityCursor && i < factory.entityPool.Length; i++)
            {
                if (factory.entityPool[i].id == i && !existingKnown.Contains(i))
                {
                    var e = factory.entityPool[i];
                    if (e.protoId <= 0) continue;
                    newAfter++;
                    sb.AppendLine("new entity=" + i + " proto=" + e.protoId
                        + " storage=" + e.storageId + " asm=" + e.assemblerId
                        + " disp=" + e.dispenserId + " pos=" + e.pos.ToString("F2"));
                    if (e.dispenserId > 0 && factory.transport != null && factory.transport.dispenserPool != null)
                    {
                        var d = factory.transport.dispenserPool[e.dispenserId];
                        if (d != null)
                        {
                            sb.AppendLine("  dispenser id=" + d.id + " storageId=" + d.storageId
                                + " idle=" + d.idleCourierCount + " filter=" + d.filter + " mode=" + d.storageMode);
                            // 报告所有共用该仓储的宿主
                            if (d.storageId > 0)
                            {
                                // Every other live entity sharing the dispenser's storage id is
                                // listed as a possible host, then that dispenser's traffic is
                                // refreshed.
                                for (int j = 0; j < factory.entityCursor && j < factory.entityPool.Length; j++)
                                {
                                    if (factory.entityPool[j].id == j && j != i
                                        && factory.entityPool[j].storageId == d.storageId)
                                        sb.AppendLine("  possible host entity=" + j + " proto=" + factory.entityPool[j].protoId + " asm=" + factory.entityPool[j].assemblerId);
                                }
                                try { factory.transport.RefreshDispenserTraffic(d.id); } catch { }
                            }
                        }
                    }
                }
            }
            if (newAfter == 0)
                sb.AppendLine("（未发现新实体：可能被覆盖或条件失败，检查上方预览状态）");
            return sb.ToString();
        }

        private static void EnsurePasteToolState(BuildTool_BlueprintPaste tool)
        {
            // Fills the paste tool's private collections only where they are null, through
            // reflection; a field that is not found is skipped, and any failure is logged without
            // stopping bppaste.
            try
            {
                var t = typeof(BuildTool_BlueprintPaste);
                var fHi = AccessTools.Field(t, "highlightItems");
                if (fHi != null && fHi.GetValue(tool) == null)
                    fHi.SetValue(tool, new Dictionary<int, uint>());
                var fSel = AccessTools.Field(t, "reformGridIds");
                if (fSel != null && fSel.GetValue(tool) == null)
                    fSel.SetValue(tool, new HashSet<int>());
                var fPool = AccessTools.Field(t, "tmpModLevel");
                if (fPool != null && fPool.GetValue(tool) == null)
                    fPool.SetValue(tool, new Dictionary<int, int>());
            }
            catch (Exception e) { Core.Log.Warn("[Dev] 粘贴工具字段初始化失败：" + e.Message); }
        }

        private static int FindHostPreviewIndex(BuildTool_BlueprintPaste tool)
        {
            // Uses the item of the buffer's first building and returns the first preview of that
            // item whose desc is not a dispenser, or -1.
            if (_bpCopied == null || _bpCopied.buildings == null || _bpCopied.buildings.Length == 0)
                return -1;
            int hostItem = _bpCopied.buildings[0].itemId;
            for (int k = 0; k < tool.bpCursor && k < tool.bpPool.Length; k++)
            {
                var pv = tool.bpPool[k];
                if (pv != null && pv.item != null && pv.item.ID == hostItem && pv.desc != null && !pv.desc.isDispenser)
                    return k;
            }
            return -1;
        }

        private static void NormalizeBlueprintGeometry(BlueprintData bp)
        {
            // Buildings are shifted so building 0 sits at offset (0,0); building 0 itself must be
            // non-null.
            if (bp == null || bp.buildings == null || bp.buildings.Length == 0) return;
            float baseX = bp.buildings[0].localOffset_x;
            float baseY = bp.buildings[0].localOffset_y;
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < bp.buildings.Length; i++)
            {
                var b = bp.buildings[i];
                if (b == null) continue;
                b.localOffset_x -= baseX;
                b.localOffset_y -= baseY;
                if (b.localOffset_x < minX) minX = b.localOffset_x;
                if (b.localOffset_x > maxX) maxX = b.localOffset_x;
                if (b.localOffset_y < minY) minY = b.localOffset_y;
                if (b.localOffset_y > maxY) maxY = b.localOffset_y;
            }
            if (bp.areas != null && bp.areas.Length > 0)
            {
                // Area size is the rounded extent plus one, and the cursor offset is half the size
                // rounded after subtracting 0.01. Example: x extent 2 gives width 3 and cursor 1
                // (1.49 rounds to 1); extent 3 gives width 4 and cursor 2 (1.99).
                int xSize = Mathf.RoundToInt(maxX - minX) + 1;
                int ySize = Mathf.RoundToInt(maxY - minY) + 1;
                bp.areas[0].width = xSize;
                bp.areas[0].height = ySize;
                bp.dragBoxSize_x = xSize;
                bp.dragBoxSize_y = ySize;
                bp.cursorOffset_x = Mathf.RoundToInt(xSize * 0.5f - 0.01f);
                bp.cursorOffset_y = Mathf.RoundToInt(ySize * 0.5f - 0.01f);
                // Only area 0 is resized, and it becomes the cursor target and primary area.
                bp.cursorTargetArea = 0;
                bp.primaryAreaIdx = 0;
            }
        }

        private static string CmdBpStrip()
        {
            // 模拟"外部/旧蓝图"：清掉配送器的 inputObj 引用
            if (_bpCopied == null || _bpCopied.buildings == null)
                return "无已复制蓝图";
            // Edits the buffer in place, so later bppaste and bpinfo use the stripped copy until
            // bpcopy runs again.
            int n = 0;
            for (int i = 0; i < _bpCopied.buildings.Length; i++)
            {
                var b = _bpCopied.buildings[i];
                if (b == null) continue;
                var proto = LDB.items.Select(b.itemId);
                // Only dispenser buildings that have an inputObj are changed, and both slot fields
                // are reset to 0 with it.
                if (proto != null && proto.prefabDesc != null && proto.prefabDesc.isDispenser && b.inputObj != null)
                {
                    b.inputObj = null;
                    b.inputFromSlot = 0;
                    b.inputToSlot = 0;
                    n++;
                }
            }
            return "bpstrip：已清空 " + n + " 个配送器的宿主引用（模拟外部/旧蓝图）\n" + DescribeBlueprint(_bpCopied);
        }

        private static string DescribeBlueprint(BlueprintData bp)
        {
            var sb = new StringBuilder();
            if (bp == null) return "blueprint=null\n";
            sb.AppendLine("blueprint: buildings=" + (bp.buildings != null ? bp.buildings.Length : 0)
                + " areas=" + (bp.areas != null ? bp.areas.Length : 0)
                + " primaryArea=" + bp.primaryAreaIdx
                + " dragBox=" + bp.dragBoxSize_x + "x" + bp.dragBoxSize_y);
            if (bp.buildings == null) return sb.ToString();
            for (int i = 0; i < bp.buildings.Length; i++)
            {
                var b = bp.buildings[i];
                if (b == null) continue;
                var proto = LDB.items.Select(b.itemId);
                string nm = proto != null ? proto.name : "?";
                string iobj = "";
                if (b.inputObj != null)
                {
                    // The input object is shown by its index in the blueprint, with both slot
                    // numbers.
                    int idx = b.inputObj.index;
                    iobj = " inputObj=#" + idx + " fromSlot=" + b.inputFromSlot + " toSlot=" + b.inputToSlot;
                }
                sb.AppendLine("  b" + i + " item=" + b.itemId + "(" + nm + ") area=" + b.areaIndex
                    + " off=(" + b.localOffset_x.ToString("F2") + "," + b.localOffset_y.ToString("F2") + "," + b.localOffset_z.ToString("F2") + ")"
                    + " recipe=" + b.recipeId + " filter=" + b.filterId + iobj);
            }
            return sb.ToString();
        }

        private static string CmdDeliverOn()
        {
            var p = GameMain.mainPlayer;
            if (p?.deliveryPackage == null)
                return "无配送背包";
            // Both flags are set directly, without any research check.
            p.deliveryPackage.unlocked = true;
            p.deliveryPackage.enable = true;
            return "玩家配送已开启 unlocked=" + p.deliveryPackage.unlocked
                + " enable=" + p.deliveryPackage.enable
                + " 物品格=" + p.deliveryPackage.activeCount;
        }

        /// <summary>
        /// Parallel lists: index k holds a stress host and the supply dispenser attached to it, and
        /// a pair is added only when both spawn and attach succeed.
        /// </summary>
        private static readonly List<int> _stressHosts = new List<int>();
        private static readonly List<int> _stressSupplies = new List<int>();
    }
}
