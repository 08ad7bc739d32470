using System.Windows;

namespace PenBatteryNotifier.Views
{
    /// <summary>
    /// Opened from a low-battery toast or balloon: how to replace the pen battery.
    /// </summary>
    public partial class PenBatteryReplaceHelp : Window
    {
        public PenBatteryReplaceHelp()
        {
            InitializeComponent();
            bool isCaltetixMachine = ResourceHelper.Instance.IsCaltetixMachine;
            Title = ResourceHelper.Instance.GetMachineSpecificString("Message_BalloonDisplayTitle", isCaltetixMachine);
            InstructionText.Text = ResourceHelper.Instance.GetMachineSpecificString("Message_BatteryReplaceInstruction", isCaltetixMachine);
            ReplacedText.Text = ResourceHelper.Instance.GetMachineSpecificString("Message_PenBatteryReplaced", isCaltetixMachine);
        }
    }
}
