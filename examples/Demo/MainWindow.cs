/*
 * A partial window whose controls come from the generated InitializeComponent; ClickOk raises the
 * OK button's click, and OnOkClick counts each run and shows the total in the status label.
 */
using System;
using Torlerel.Controls;

namespace Demo
{
    public partial class MainWindow : Window
    {
        public const string Caption = "Torlerel demo";

        public MainWindow()
        {
            InitializeComponent();
        }

        public int ClickCount { get; private set; }

        public void ClickOk()
        {
            okButton.PerformClick();
        }

        private void OnOkClick(object? sender, EventArgs e)
        {
            ClickCount++;
            statusLabel.Text = "clicked " + ClickCount + " time(s)";
        }
    }
}
