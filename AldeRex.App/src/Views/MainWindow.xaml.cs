using System.Windows;
using System.Windows.Controls;
using AldeRex.UI.ViewModels;

namespace AldeRex.App.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void OnNavSelected(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ShellViewModel shell && ((ListBox)sender).SelectedItem is NavItem n && n.Key != shell.CurrentKey)
            shell.NavigateCommand.Execute(n);
    }

    // A tree's selection cannot be bound, so it is handed to the results page here.
    private void OnTreeSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (((FrameworkElement)sender).DataContext is ResultsViewModel results && e.NewValue is TreeNode node)
            results.SelectedNode = node;
    }
}
