/*
 * Confirms a reset of the total, with labels chosen by language. Either reset button closes the
 * dialog with a true result, and only the save button also sets SaveBeforeReset.
 */
using System.Windows;

namespace DalviLia.ChestCounter;

/// <summary>累計を0に戻す前に、CSV保存へ進むかを確認する。</summary>
public partial class ResetDialog : Window
{
    internal bool SaveBeforeReset { get; private set; }

    internal ResetDialog(string language)
    {
        InitializeComponent();
        Title = LocalText.Pick(language, "累計をリセット", "Reset total");
        Description.Text = LocalText.Pick(
            language,
            "宝箱の累計を0箱にします。リセット前の集計はCSVに保存できます。",
            "Reset the chest total to zero. You can save the current counts as a CSV file first.");
        CancelButton.Content = LocalText.Pick(language, "キャンセル", "Cancel");
        ResetOnlyButton.Content = LocalText.Pick(language, "保存せずリセット", "Reset without saving");
        SaveAndResetButton.Content = LocalText.Pick(language, "保存してリセット", "Save and reset");
    }

    /// <summary>
    /// SaveBeforeReset stays false here, so a true result with the flag false means reset without
    /// saving.
    /// </summary>
    private void ResetOnly(object sender, RoutedEventArgs e) => DialogResult = true;

    private void SaveAndReset(object sender, RoutedEventArgs e)
    {
        // The flag is set first because assigning DialogResult closes the window.
        SaveBeforeReset = true;
        DialogResult = true;
    }
}
