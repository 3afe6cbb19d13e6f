/*
 * Declares the mod's settings as static BepInEx config entries and binds them, with defaults and
 * descriptions, to the plugin's config file in a single Init call. The entries stay null until
 * Init runs, so Plugin.Awake calls it before installing any Harmony patch that reads them. Patches
 * read .Value at call time, so a change made while the game runs takes effect on the next call.
 */
using BepInEx.Configuration;

namespace DispenserEverywhere
{
    /// <summary>配送器突破:宿主范围扩展（装配器族 / 大型采矿机 / 战场分析基站）。</summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Checked first by most patches and by Plugin.Update before the hidden dispenser update.
        /// The Import and Free hooks in PatchFactoryBuildLifecycle run regardless, so cache
        /// clearing goes on while this is off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Verbose;

        internal static ConfigEntry<bool> ModifyPlacement;
        internal static ConfigEntry<bool> ForcePlacementOk;
        internal static ConfigEntry<bool> AllowAssembler;
        internal static ConfigEntry<bool> AllowBattleBase;
        internal static ConfigEntry<bool> AllowBigMiner;

        internal static ConfigEntry<bool> EnableSupply;
        internal static ConfigEntry<bool> EnableDemand;

        internal static ConfigEntry<bool> AllowBlueprint;
        internal static ConfigEntry<bool> FixInspectWindow;

        internal static ConfigEntry<bool> EnableRecipeGuess;

        internal static ConfigEntry<bool> EnableHiddenProductDispenser;
        /// <summary>
        /// Metres added to the host placement height. PatchBlueprint passes it to
        /// HostKinds.GetPlacementForPreview when it matches blueprint dispensers to hosts by
        /// position.
        /// </summary>
        internal static ConfigEntry<float> ExtraTopOffset;

        internal static ConfigEntry<bool> EnableDevConsole;
        internal static ConfigEntry<string> DevDir;

        /// <summary>
        /// Section and key names identify each saved value, so renaming either makes BepInEx bind a
        /// fresh entry with its default and stop reading the old saved value.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true, "总开关。关闭后所有补丁立即失效（不影响已建存档）。");
            Verbose = cfg.Bind("General", "Verbose", false, "详细日志（调试用）。");

            ModifyPlacement = cfg.Bind("Placement", "ModifyPlacement", true, "允许把配送器放置在白名单建筑上。");
            ForcePlacementOk = cfg.Bind("Placement", "ForcePlacementOk", true, "忽略附加物落点判定中的碰撞/贴地错误（仅对白名单宿主生效）。");
            AllowAssembler = cfg.Bind("Placement", "AllowAssembler", true, "允许所有装配器族建筑（制造台 / 熔炉 / 化工厂 / 精炼厂 / 对撞机，含液体建筑）。");
            AllowBattleBase = cfg.Bind("Placement", "AllowBattleBase", true, "允许战场分析基站（它自带真实仓储）。");
            AllowBigMiner = cfg.Bind("Placement", "AllowBigMiner", false, "允许放置在大型采矿机上（实验）。");

            EnableSupply = cfg.Bind("Behavior", "EnableSupply", true, "允许配送机从宿主取货（产物侧）。");
            EnableDemand = cfg.Bind("Behavior", "EnableDemand", true, "允许配送机向宿主投料（原料侧）。");

            AllowBlueprint = cfg.Bind("Compat", "AllowBlueprint", true,
                "允许蓝图复制/粘贴中的配送器骑建筑（含任意建造顺序修复）。");
            FixInspectWindow = cfg.Bind("Compat", "FixInspectWindow", true,
                "修复放置配送器后左键无法打开生产建筑窗口的问题（虚拟仓储被当成储物仓）。");
            EnableRecipeGuess = cfg.Bind("Behavior", "EnableRecipeGuess", true,
                "智能猜测：按宿主配方猜物品（需求=原料 / 供给=产物；检测到 MultipleDelivery 时一次写入 6 个筛选格）。");
            EnableHiddenProductDispenser = cfg.Bind("Behavior", "EnableHiddenProductDispenser", true,
                "为装配器族宿主自动附加一台隐藏的「产物配送器」：产物筛选随配方自动同步（主产物进原版格，检测到 MultipleDelivery 时副产物依次进侧格）；默认只向其他配送器/伊卡洛斯供货，拆除实体配送器或宿主时同步删除。");
            ExtraTopOffset = cfg.Bind("Placement", "ExtraTopOffset", 0.0f, "放置高度微调（米）。若配送器悬空/下沉，调这个。");
            EnableDevConsole = cfg.Bind("Dev", "EnableDevConsole", false, "开发期命令通道（devcmd.txt 轮询）。仅开发自测用，发布态保持 false。");
            DevDir = cfg.Bind("Dev", "DevCommandDir", "", "开发命令目录（留空=插件目录）。devcmd.txt 每秒轮询一次。");
        }
    }
}
