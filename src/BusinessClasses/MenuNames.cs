/*
 * Holds string constants that name menu entries in two groups: short keys, and longer names in the
 * ToolStripMenuItem style. The class has no state or logic, only these fixed values.
 */
namespace BusinessClasses
{
    public class MenuNames
    {
        /// <summary>
        /// The short keys are mostly lowercase, but TestPMCommands and TestPBMCommands start with a
        /// capital, so any case-sensitive match must use each value exactly as written.
        /// </summary>
        public const string OpenCloudConnector = "openCloudConnector";
        public const string Overview = "overview";
        public const string UpdateCloudConnector = "updateCloudConnector";
        public const string UpdatePBM = "updatePBM";
        public const string Settings = "settings";
        public const string Help = "help";
        public const string Exit = "exit";
        public const string TestPMCommands = "TestPMCommands";
        public const string TestPBMCommands = "TestPBMCommands";

        /// <summary>
        /// Because these are const, each value is compiled into every assembly that references it,
        /// so changing one means rebuilding those assemblies.
        /// </summary>
        public const string OverviewToolStripMenuItem = "overviewToolStripMenuItem";
        public const string TestPBMCommandsToolStripMenuItem = "testPBMCommandsToolStripMenuItem";
        public const string TestPMCommandsToolStripMenuItem = "testPMCommandsToolStripMenuItem";
        public const string CheckUpdateForCloudConnectorToolStripMenuItem = "checkUpdateForCloudConnectorToolStripMenuItem";
        public const string CheckUpdateForPBMToolStripMenuItem = "checkUpdateForPBMToolStripMenuItem";
        public const string SettingsToolStripMenuItem = "settingsToolStripMenuItem";
        public const string HelpToolStripMenuItem = "helpToolStripMenuItem";
        public const string ExitToolStripMenuItem = "exitToolStripMenuItem";
    }
}
