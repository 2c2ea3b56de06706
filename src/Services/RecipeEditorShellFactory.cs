/*
 * Supplies recipe editor views through both interfaces it implements, which are named in its
 * Singleton attributes; it holds one injected editor view model.
 */
using Plugin.Platform.Recipe.ViewModels;
using Plugin.Platform.Recipe.Views;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Abstractions;
using System.Windows;

namespace Plugin.Platform.Recipe.Services;

[Singleton<IRecipeEditorShellFactory>]
[Singleton<IRecipeEditorViewProvider>]
public sealed class RecipeEditorShellFactory : IRecipeEditorShellFactory, IRecipeEditorViewProvider
{
    private readonly RecipeEditorViewModel _editorViewModel;

    public RecipeEditorShellFactory(RecipeEditorViewModel editorViewModel)
    {
        _editorViewModel = editorViewModel;
    }

    /// <summary>
    /// Each call builds a new view bound to that same view model.
    /// </summary>
    public FrameworkElement CreateEditor() => new RecipeEditorView(_editorViewModel);
}
