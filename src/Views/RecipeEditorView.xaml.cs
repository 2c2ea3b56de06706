/*
 * Loads the editor's XAML, then sets DataContext to the given view model so its bindings resolve
 * there.
 */
using System.Windows.Controls;
using Plugin.Platform.Recipe.ViewModels;

namespace Plugin.Platform.Recipe.Views;

/// <summary>
/// 配方编辑器视图：DataContext 为传入的 RecipeEditorViewModel。
/// </summary>
public partial class RecipeEditorView : UserControl
{
    public RecipeEditorView(RecipeEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
