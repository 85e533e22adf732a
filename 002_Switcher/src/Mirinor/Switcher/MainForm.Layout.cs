using System.Windows.Forms;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

public sealed partial class MainForm
{
    private void AddStartupChoiceRow(TableLayoutPanel content, Control control)
    {
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // RowCount++ places the control in the current last row and then grows the count, e.g. 2
        // rows puts it at row 2 and leaves 3.
        content.Controls.Add(control, 0, content.RowCount++);
    }

    private bool IsStartupGame(GamePreset game) => game.Id == state.Startup.GameId;

    private void ApplyStartupChoice(ComboBox provider, ComboBox game,
        ProviderId[] idList, Form dialog, ThemeCheckBox auto, ThemeCheckBox minimized)
    {
        // Automatic apply needs a game; without it the game may be empty and GameId stays null.
        if (provider.SelectedIndex < 0 ||
            (auto.Checked && game.SelectedItem is not GamePreset))
            return;
        // idList runs parallel to the provider combo items, so the index maps directly.
        ProviderId selectedId = idList[provider.SelectedIndex];
        state.Startup = new StartupPreferences
        {
            GameId = (game.SelectedItem as GamePreset)?.Id,
            Provider = selectedId,
            ApplyOnLaunch = auto.Checked,
            StartMinimized = minimized.Checked,
        };
        // Preview does not persist startup choices.
        if (!preview) storage.Save(state);
        // Setting DialogResult closes the modal dialog with OK.
        dialog.DialogResult = DialogResult.OK;
    }
}
