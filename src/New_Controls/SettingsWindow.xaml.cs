/*
 * Modal settings dialog that lets the user pick a download thread count and a UI scale and start
 * repair or full-check actions on the owning launcher. The constructor fills both combo boxes and
 * preselects the current values; Save_Click copies the selections into SelectedThreads and
 * SelectedUiScale for the caller to read after the dialog closes. The repair and check buttons
 * call into the owner only when it is a LauncherWindow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Drasavex.New_Controls
{
    public partial class SettingsWindow : Window
    {
        public int SelectedThreads { get; private set; }
        public double SelectedUiScale { get; private set; }

        // ComboBox items parallel to _scaleValues (index 0 = Auto)
        private readonly System.Collections.Generic.List<double> _scaleValues = new System.Collections.Generic.List<double>();

        public SettingsWindow(int currentThreads, double currentUiScale)
        {
            InitializeComponent();

            // Add thread options 1 to 16
            for (int i = 1; i <= 16; i++)
            {
                ThreadCountComboBox.Items.Add(i);
            }

            // If currentThreads is outside 1 to 16 no item matches and nothing is preselected.
            ThreadCountComboBox.SelectedItem = currentThreads;
            SelectedUiScale = currentUiScale;

            // UI scale: "Auto" plus the curated steps from LauncherWindow
            _scaleValues.Add(0);
            UiScaleComboBox.Items.Add("Auto");
            int selected = 0;
            foreach (double step in LauncherWindow.UI_SCALE_STEPS)
            {
                // Compared with a tolerance since the scale is a double. For example, a current
                // scale of 1.25 matching a step preselects that step, labelled "125%"; if no step
                // matches, Auto stays selected.
                if (System.Math.Abs(step - currentUiScale) < 0.001)
                    selected = _scaleValues.Count;
                _scaleValues.Add(step);
                UiScaleComboBox.Items.Add(((int)System.Math.Round(step * 100)) + "%");
            }
            UiScaleComboBox.SelectedIndex = selected;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (UiScaleComboBox.SelectedIndex >= 0)
                SelectedUiScale = _scaleValues[UiScaleComboBox.SelectedIndex];

            // DialogResult becomes true only when a thread count is selected; otherwise the dialog
            // closes without it and SelectedThreads keeps its default of 0.
            if (ThreadCountComboBox.SelectedItem is int threads)
            {
                SelectedThreads = threads;
                DialogResult = true;
            }
            Close();
        }

        private void Start_Repair(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Quick repair has started: the system folder will be downloaded again.\nIf it fails, please close the game first!",
                "Repair",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // The message is shown even when the owner is not a LauncherWindow; in that case
            // nothing runs and the window simply closes.
            if (Owner is LauncherWindow launcher)
            {
                launcher.PerformRepair();
            }
            Close();
        }

        private void Start_FullCheck(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Full check has started: every game file will be verified. This can take a few minutes.\nPlease close the game first!",
                "Full check",
                MessageBoxButton.OK, MessageBoxImage.Information);

            if (Owner is LauncherWindow launcher)
            {
                launcher.PerformFullCheck();
            }
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
