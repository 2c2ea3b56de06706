/*
 * Hosts the recipe screens as tabs: recipe list, editor, vision configuration and recycle bin.
 * Prism calls OnNavigatedTo, which captures the UI synchronization context, marks the host active,
 * subscribes to the coordinator's open-editor event and starts a one-time load of the list and
 * recycle bin. While the host is active, a change of SelectedTabIndex loads the data for the newly
 * selected tab. Open-editor requests are posted back to the UI context, store the recipe id, and
 * either switch to the editor tab, which triggers the load, or load directly when that tab is
 * already shown. OnNavigatedFrom clears the active flag, the subscription and the context, while
 * KeepAlive keeps the same instance for later navigations.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Platform.Recipe.Navigation;
using SDM.Foundation.Contracts;
using SDM.Plugin.SDK.Recipe;
using SDM.Recipe.Abstractions;
using SDM.UI.Foundation.Abstractions;
using SDM.UI.Foundation.Mvvm;
using Prism.Navigation.Regions;

namespace Plugin.Platform.Recipe.ViewModels;

public sealed class RecipeHostViewModel:ObservableObject,INavigationAware, IRegionAware, IRegionMemberLifetime
{
    private readonly RecipeEventCoordinator _navigationCoordinator;
    private readonly IRecipeVisionCfgSession? _visionCfgSession;
    /// <summary>
    /// Created once per instance and returned on every later navigation, so the initial loads run
    /// only on the first visit.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Only set between OnNavigatedTo and OnNavigatedFrom; null means requests run on whatever
    /// thread raised them.
    /// </summary>
    private SynchronizationContext? _uiContext;
    /// <summary>
    /// Guid.Empty means no recipe has been requested, and the editor tab then loads nothing.
    /// </summary>
    private Guid _currentEditorRecipeId;
    private int _selectedTabIndex;
    private bool _isNavigationSubscribed;
    private bool _isActive;
    private bool _hasVisionConfiguration;
    private readonly object _initializationGate = new ();

    public RecipeHostViewModel(
        IRecipeProfileDef profile,
        IRecipeEditorViewProvider editorViewProvider,
        RecipeEventCoordinator navigationCoordinator,
        RecipeListViewModel recipeList,
        RecipeEditorViewModel recipeEditor,
        RecycleBinViewModel recycleBin,
        IRecipeVisionCfgSession?visionCfgSession=null,
        ITrajectoryEditorProvider? trajectoryEditorProvider = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        EditorViewProvider = editorViewProvider ?? throw new ArgumentNullException(nameof(editorViewProvider));
        _navigationCoordinator = navigationCoordinator ??  throw new ArgumentNullException(nameof(navigationCoordinator));
        RecipeList = recipeList?? throw new ArgumentNullException(nameof(recipeList));
        RecipeEditor = recipeEditor?? throw new ArgumentNullException(nameof(recipeEditor));
        RecycleBin = recycleBin?? throw new ArgumentNullException(nameof(recycleBin));
        _visionCfgSession = visionCfgSession;
        TrajectoryEditorProvider = trajectoryEditorProvider;
        SupportsVisionConfiguration=profile.Capabilities.HasFlag(RecipeProfileCapabilities.VisionConfiguration);
        // Both the profile flag and a supplied provider are required; a profile with the flag but
        // no provider gives false.
        HasWorkTrajectory = profile.Capabilities.HasFlag(RecipeProfileCapabilities.WorkTrajectory) && trajectoryEditorProvider != null;
    }

    public RecipeListViewModel RecipeList { get; }
    public RecipeEditorViewModel RecipeEditor { get; }
    public RecycleBinViewModel RecycleBin { get; }
    internal IRecipeEditorViewProvider EditorViewProvider { get; }
    internal ITrajectoryEditorProvider? TrajectoryEditorProvider { get; }
    internal bool SupportsVisionConfiguration { get; }

    public bool HasWorkTrajectory { get; }

    public bool HasVisionConfiguration
    {
        get => _hasVisionConfiguration;
        private set => SetProperty(ref _hasVisionConfiguration, value);
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // Nothing is loaded when the index is unchanged or the host is inactive, so selecting
            // a tab while navigated away only records it.
            if (SetProperty(ref _selectedTabIndex, value) && _isActive)
                AsyncUi.FireAndForget(ActivateSelectedTabAsync, "RecipeHost.TabChanged");
        }
    }
    //When Prism Container with navigation handle view resolve，this view will not be destory

    public bool KeepAlive => true;

    /// <summary>
    /// Example: a profile without the vision flag stays false even when available is true.
    /// </summary>
    internal void SetVisionConfigurationAvailable(bool available) =>
        HasVisionConfiguration = SupportsVisionConfiguration && available;
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _uiContext = SynchronizationContext.Current;
        _isActive = true;
        SubscribeNavigationEvents();
        AsyncUi.FireAndForget(EnsureInitializedAsync, "RecipeHost.NavigateTo");
    }
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        _isActive = false;
        UnsubscribeNavigationEvents();
        _uiContext = null;
    }
    private Task EnsureInitializedAsync()
    {
        lock (_initializationGate)
        {
            // The lock lets concurrent callers share one InitializeAsync task instead of starting
            // two.
            return _initializationTask ??= InitializeAsync();
        }
    }

    private async Task InitializeAsync()
    {
        // Loads run one after the other, so the recycle bin waits for the list.
        await RecipeList.LoadRecipesAsync();
        await RecycleBin.LoadItemsAsync();
    }

    private Task ActivateSelectedTabAsync()
    {
        // An index outside the known tabs does nothing.
        return SelectedTabIndex switch
        {
            (int)RecipeHostTab.RecipeList => RecipeList.LoadRecipesAsync(),
            (int)RecipeHostTab.Editor => ShowRecipeEditorAsync(_currentEditorRecipeId),
            (int)RecipeHostTab.VisionConfiguration => ShowVisionConfigurationAsync(),
            (int)RecipeHostTab.RecycleBin => RecycleBin.LoadItemsAsync(),
            _ => Task.CompletedTask
        };
    }

    /// <summary>
    /// The event may arrive off the UI thread; the request is then posted to the captured context,
    /// carrying owner and id as state so the static callback captures nothing.
    /// </summary>
    private void OnOpenRecipeEditorRequested(Guid recipeId)
    {
        if (!_isActive) return;

        var uiContext = _uiContext;
        if (uiContext is not null && !ReferenceEquals(SynchronizationContext.Current, uiContext))
            uiContext.Post(
                static state =>
                {
                    var request = (OpenEditorRequest)state!;
                    AsyncUi.FireAndForget(
                        () => request.Owner.OpenRecipeEditorAsync(request.RecipeId),
                        "RecipeHost.OpenEditor");
                },
                new OpenEditorRequest(this, recipeId));
        else
            AsyncUi.FireAndForget(() => OpenRecipeEditorAsync(recipeId), "RecipeHost.OpenEditor");
    }

    private async Task OpenRecipeEditorAsync(Guid recipeId)
    {
        // Checked again because posted work can run after the host has been navigated away from.
        if (!_isActive) return;
        // Must be stored before the tab switch, because the switch loads this id through
        // ActivateSelectedTabAsync.
        _currentEditorRecipeId = recipeId;

        if (SelectedTabIndex != (int)RecipeHostTab.Editor)
        {
            SelectedTabIndex = (int)RecipeHostTab.Editor;
            // Returning here avoids loading twice, since the tab setter already started the load.
            return;
        }

        await ShowRecipeEditorAsync(recipeId);
    }

    /// <summary>
    /// An empty id completes at once without touching the editor.
    /// </summary>
    private Task ShowRecipeEditorAsync(Guid recipeId) =>
        recipeId == Guid.Empty ? Task.CompletedTask : RecipeEditor.LoadRecipeAsync(recipeId);
    private async Task ShowVisionConfigurationAsync()
    {
        if(!HasVisionConfiguration||_visionCfgSession is null)
            return ;

        // When the vision tab is opened first, the requested recipe is loaded so that a current
        // version exists.
        if (RecipeEditor.CurrentRecipe == null && _currentEditorRecipeId != Guid.Empty)
        {
            await ShowRecipeEditorAsync(_currentEditorRecipeId);
        }
        if (RecipeEditor.CurrentRecipe != null)
        {
            // Pending edits are flushed so the vision session receives the version as currently
            // edited.
            RecipeEditor.FlushPendingEdits();
        }
        await _visionCfgSession.LoadRecipeVersionAsync(RecipeEditor.CurrentVersion);
    }

    private void SubscribeNavigationEvents()
    {
        // The flag keeps repeated navigations from attaching the handler twice, which would open
        // the editor twice per request.
        if (_isNavigationSubscribed) return;
        _navigationCoordinator.OpenRecipeEditorRequested += OnOpenRecipeEditorRequested;
        _isNavigationSubscribed = true;
    }

    private void UnsubscribeNavigationEvents()
    {
        if (!_isNavigationSubscribed) return;
        _navigationCoordinator.OpenRecipeEditorRequested -= OnOpenRecipeEditorRequested;
        _isNavigationSubscribed = false;
    }

    
    private sealed record OpenEditorRequest(RecipeHostViewModel Owner, Guid RecipeId);
}
