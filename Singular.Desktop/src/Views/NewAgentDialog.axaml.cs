/*
 * Dialog window that closes with the agent its view model creates, or with no result on Cancel.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Singular.Desktop.ViewModels;

namespace Singular.Desktop.Views;

public sealed partial class NewAgentDialog : Window
{
    public NewAgentDialog()
    {
        InitializeComponent();
        var createButton = this.FindControl<Button>("CreateButton")!;
        var cancelButton = this.FindControl<Button>("CancelButton")!;

        createButton.Click += async (_, _) =>
        {
            // Without the expected view model, a Create click does nothing.
            if (DataContext is not NewAgentDialogViewModel viewModel)
            {
                return;
            }

            try
            {
                // Awaits the command's first emitted value; if it fails, Close is skipped and the
                // catch runs.
                var agent = await viewModel.CreateCommand.Execute().FirstAsync();
                Close(agent);
            }
            catch
            {
                // Leave dialog open so user can adjust fields.
            }
        };

        // Closing without an argument gives the caller no agent.
        cancelButton.Click += (_, _) => Close();
    }
}
