/*
 * Backs the recipe list screen: it loads one page of recipes from the workbench service into an
 * observable collection and exposes commands to create, copy, import, export, edit, update and
 * delete them. Every command that changes the stored set (create, copy, import, delete) ends by
 * calling LoadRecipesAsync, so the list is refetched rather than patched by hand. Navigation to
 * the editor goes through the event coordinator, files go through the storage service, and user
 * prompts go through the dialog services.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using Plugin.Platform.Recipe.Navigation;
using Prism.Dialogs;
using RecipeModelEntity = SDM.Recipe.Models.RecipeEntity;

namespace Plugin.Platform.Recipe.ViewModels;

[Singleton]
public sealed partial class RecipeListViewModel : SecuredObservableObject
{
    /// <summary>
    /// Number of recipes fetched per call; page N covers items (N-1)*20+1 to N*20.
    /// </summary>
    private const int PageSize = 20;

    private readonly IRecipeWorkbenchService _recipeWorkbenchService;
    private readonly RecipeEventCoordinator _navigationCoordinator;
    private readonly IFileStorageService _fileStorageService;
    private readonly IInputDialogService _inputDialogService;
    private readonly IDialogService _messageDialogService;

    /// <summary>
    /// Optional; when absent, file pickers yield no path and import or export quietly does nothing.
    /// </summary>
    private readonly IFileDialogService? _fileDialogService;

    private RecipeModelEntity? _selectedRecipe;
    /// <summary>
    /// One-based page index passed to the list query; starts at 1 and is not changed by the shown
    /// code.
    /// </summary>
    private int _currentPage = 1;

    /// <summary>
    /// 当前选中的配方实体。
    /// </summary>
    public RecipeModelEntity? SelectedRecipe
    {
        get => _selectedRecipe;
        set => SetProperty(ref _selectedRecipe, value);
    }

    public ObservableCollection<RecipeModelEntity> Recipes { get; } = new();

    /// <summary>
    /// Built lazily on first access and then reused. A non-recipe parameter becomes null, which
    /// DeleteAsync treats as a no-op.
    /// </summary>
    public System.Windows.Input.ICommand DeleteCommand => _deleteCommand ??= new AsyncPermissionCommand(_securityService, _audit, "Recipe.Delete", parameter => DeleteAsync((parameter as RecipeModelEntity)!));
    private AsyncPermissionCommand? _deleteCommand;

    [PermissionCommand("Recipe.Delete", RequireJustification = true)]
    private async Task DeleteAsync(RecipeModelEntity recipe)
    {
        // Guards against a missing or wrongly typed command parameter.
        if (recipe == null)
        {
            return;
        }

        var result = await _messageDialogService.ShowConfirmAsync(
            string.Format(Loc.T("Recipe.List.DeleteConfirmFormat", "确认删除配方「{0}」？"), recipe.Name));
        // Anything other than an explicit OK, including closing the dialog, cancels the delete.
        if (result.Result != ButtonResult.OK)
        {
            return;
        }

        // Soft delete with a localized reason; the item should then be listed by the recycle bin
        // view model rather than removed for good.
        await _recipeWorkbenchService.SoftDeleteRecipeAsync(recipe.RecipeId, Loc.T("Recipe.List.DeleteReasonUser", "用户删除"), string.Empty);
        await LoadRecipesAsync();
    }

    public RecipeListViewModel(
        IRecipeWorkbenchService recipeWorkbenchService,
        RecipeEventCoordinator navigationCoordinator,
        IFileStorageService fileStorageService,
        IInputDialogService inputDialogService,
        IEventAggregator eventAggregator,
        IDialogService messageDialogService,
        IFileDialogService? fileDialogService = null,
        ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null)
        : base(securityService, eventAggregator, auditService, messageDialogService)
    {
        _recipeWorkbenchService = recipeWorkbenchService;
        _navigationCoordinator = navigationCoordinator;
        _fileStorageService = fileStorageService;
        _inputDialogService = inputDialogService;
        // Only the message dialog service is required; the other optional services may be null,
        // and a null security or audit service is handed to the base class as is.
        _messageDialogService = messageDialogService ?? throw new ArgumentNullException(nameof(messageDialogService));
        _fileDialogService = fileDialogService;
    }

    public async Task LoadRecipesAsync(CancellationToken cancellationToken = default)
    {
        // An empty filter, so the page is taken from the unfiltered recipe list.
        var filter = new RecipeFilter();
        var recipes = await _recipeWorkbenchService.ListRecipesAsync(filter, _currentPage, PageSize, cancellationToken);

        // Clearing and refilling the same collection keeps existing bindings valid; if the query
        // throws, the old items stay.
        Recipes.Clear();
        foreach (var recipe in recipes)
        {
            Recipes.Add(recipe);
        }
    }

    private string? ShowOpenFileDialog(string title, string filter)
    {
        var files = _fileDialogService?.ShowOpenFileDialog(
            title: title,
            filter: filter
        );
        // Returns the first chosen path, or null when the service is missing or nothing was
        // picked.
        return files is { Length: > 0 } ? files[0] : null;
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadRecipesAsync();

    [RelayCommand]
    private async Task CreateAsync()
    {
        // The default name is a localized prefix plus the local time as yyyyMMdd_HHmmss, so
        // repeated creates get distinct suggestions.
        var name = _inputDialogService.ShowInput(Loc.T("Recipe.List.CreatePrompt", "请输入配方名称"), Loc.T("Recipe.List.CreateTitle", "新建配方"), $"{Loc.T("Recipe.List.NewRecipeNamePrefix", "新配方")}_{DateTime.Now:yyyyMMdd_HHmmss}");

        // Null, empty or whitespace input means the user cancelled.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var recipe = new RecipeModelEntity
        {
            Name = name.Trim(),
            Key = string.Empty,
            Description = string.Empty,
            CreatedBy = string.Empty,
            UpdatedBy = string.Empty,
            Tags = new List<string>()
        };

        // The list is reloaded before the editor opens, and the editor receives the identifier
        // returned by the service, not one set locally.
        var created = await _recipeWorkbenchService.CreateRecipeAsync(recipe);
        await LoadRecipesAsync();
        _navigationCoordinator.RequestOpenRecipeEditor(created.RecipeId);
    }

    [RelayCommand]
    private async Task CopyAsync(RecipeModelEntity recipe)
    {
        if (recipe == null)
        {
            return;
        }

        // 通过导出 JSON 再导入实现配方深拷贝
        var json = await _recipeWorkbenchService.ExportRecipeAsync(recipe.RecipeId, recipe.CurrentVersionNo);
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        var root = JObject.Parse(json);
        // If the export has no "recipe" object, the JSON is imported unchanged, under the original
        // name.
        if (root["recipe"] is JObject recipeToken)
        {
            // 为拷贝结果设置不同名称，避免与原始配方冲突
            var originalName = (string?)recipeToken["Name"] ?? recipe.Name ?? string.Empty;
            // For example, "Mixer" becomes "Mixer_Copy"; copying the copy gives "Mixer_Copy_Copy".
            recipeToken["Name"] = $"{originalName}_Copy";
        }

        await _recipeWorkbenchService.ImportRecipeAsync(root.ToString());
        await LoadRecipesAsync();
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        var fileName = ShowOpenFileDialog(
            Loc.T("Recipe.ImportTitle", "导入配方"), "Recipe JSON (*.json)|*.json|All Files (*.*)|*.*");
        if (fileName == null)
        {
            return;
        }

        try
        {
            if (!_fileStorageService.Exists(fileName))
                throw new FileNotFoundException("配方文件不存在。", fileName);

            // The file read runs on a thread-pool thread so the UI thread is not blocked.
            var json = await Task.Run(() => _fileStorageService.ReadAllText(fileName));
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("配方文件为空。");

            var imported = await _recipeWorkbenchService.ImportRecipeAsync(json);
            // A null result from the import is treated as invalid data, so it reaches the same
            // error dialog as a missing or empty file.
            if (imported == null)
                throw new InvalidDataException("文件缺少有效的配方数据。");

            await LoadRecipesAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await _messageDialogService.ShowErrorAsync(Loc.T("Recipe.ImportFailed", "配方导入失败") + "：" + ex.Message, Loc.T("Recipe.ImportTitle", "导入配方"));
        }
    }

    [RelayCommand]
    private async Task ExportAsync(RecipeModelEntity recipe)
    {
        if (recipe == null)
        {
            return;
        }

        var json = await _recipeWorkbenchService.ExportRecipeAsync(recipe.RecipeId);
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        var fileName = _fileDialogService?.ShowSaveFileDialog(
            title: Loc.T("Recipe.ExportTitle", "导出配方"),
            filter: "Recipe JSON (*.json)|*.json|All Files (*.*)|*.*",
            initialFileName: (string.IsNullOrWhiteSpace(recipe.Name) ? "Recipe" : recipe.Name) + ".json",
            initialDirectory: null
        );

        // Null covers both a cancelled dialog and a missing file dialog service.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        await Task.Run(() => _fileStorageService.WriteAllText(fileName, json));
    }

    [RelayCommand]
    private void OpenEditor(RecipeModelEntity recipe)
    {
        if (recipe == null)
        {
            return;
        }

        _navigationCoordinator.RequestOpenRecipeEditor(recipe.RecipeId);
    }

    [RelayCommand]
    private async Task UpdateRecipeAsync(RecipeModelEntity recipe)
    {
        if (recipe == null)
        {
            return;
        }

        // Saves the passed entity as is; the list is not reloaded afterwards.
        await _recipeWorkbenchService.UpdateRecipeAsync(recipe);
    }
}
