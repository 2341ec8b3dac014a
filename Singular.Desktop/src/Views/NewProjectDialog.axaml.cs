/*
 * Window that runs the view model's create command on Create and closes with its result, or closes
 * with null on Cancel.
 */
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Singular.Core.Projects;
using Singular.Desktop.ViewModels;

namespace Singular.Desktop.Views;

public sealed partial class NewProjectDialog : Window
{
    public NewProjectDialog()
    {
        InitializeComponent();

        // Both lookups need the markup loaded by InitializeComponent first.
        var createButton = this.FindControl<Button>("CreateButton")!;
        var cancelButton = this.FindControl<Button>("CancelButton")!;
        createButton.Click += async (_, _) =>
        {
            if (DataContext is not NewProjectDialogViewModel vm) return;
            try
            {
                // Awaiting FirstAsync takes the command's first result, and a failed command
                // throws into the catch below.
                var created = await vm.CreateCommand.Execute().FirstAsync();
                Close(created);
            }
            catch
            {
                // Surfaced inline via StatusMessage. Keep the dialog open so the user can fix it.
            }
        };
        cancelButton.Click += (_, _) => Close(null);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
