/*
 * Backs the recycle bin screen: it lists deleted items of the selected type, filtered by search
 * text, and offers restore, permanent delete and cleanup of expired entries. Restore and hard
 * delete run through permission-checked commands, and every action reloads the list afterwards.
 * IsEmpty stays in step because each collection change raises a property change for it.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.Input;
using Prism.Events;
using Prism.Dialogs;
using SDM.Core.Abstractions;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Recipe.ViewModels;

[Singleton]
public sealed partial class RecycleBinViewModel : SecuredObservableObject
{
    private readonly IRecipeRecycleBinService _recycleBinService;

    /// <summary>
    /// Item type sent to the recycle bin query; defaults to recipes.
    /// </summary>
    private string _selectedItemType = "Recipe";
    private string? _searchText;

    public string? SearchText
    {
        get => _searchText;
        // Changing the text does not reload by itself; the new filter applies on the next
        // LoadItemsAsync.
        set => SetProperty(ref _searchText, value);
    }

    public string SelectedItemType
    {
        get => _selectedItemType;
        set => SetProperty(ref _selectedItemType, value);
    }

    public ObservableCollection<RecycleBinItem> Items { get; } = new();

    public bool IsEmpty => Items.Count == 0;

    public RecycleBinViewModel(IRecipeRecycleBinService recycleBinService, IEventAggregator eventAggregator, ISecurityService? securityService = null, ISecurityAuditService? auditService = null, IDialogService? dialogService = null)
        : base(securityService, eventAggregator, auditService, dialogService)
    {
        _recycleBinService = recycleBinService;
        // Subscribed once here, so every Clear and Add during a reload re-raises IsEmpty.
        Items.CollectionChanged += OnItemsCollectionChanged;
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnPropertyChanged(nameof(IsEmpty));

    public async Task LoadItemsAsync(CancellationToken cancellationToken = default)
    {
        var filter = new RecycleBinFilter
        {
            SearchText = SearchText
        };

        var items = await _recycleBinService.ListRecycleBinAsync(SelectedItemType, filter, cancellationToken);

        // Clears and refills in place; if the query throws, the previous items remain.
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
    }

    [RelayCommand]
    private Task RefreshAsync(CancellationToken cancellationToken)
        => LoadItemsAsync(cancellationToken);

    /// <summary>
    /// Restoring requires the create permission, since it puts a recipe back into the active set.
    /// </summary>
    public System.Windows.Input.ICommand RestoreCommand => _restoreCommand ??= new AsyncPermissionCommand(_securityService, _audit, "Recipe.Create", parameter => RestoreAsync((parameter as RecycleBinItem)!));
    private AsyncPermissionCommand? _restoreCommand;

    /// <summary>
    /// Permanent deletion is gated by the delete permission and, per its attribute, requires a
    /// justification.
    /// </summary>
    public System.Windows.Input.ICommand HardDeleteCommand => _hardDeleteCommand ??= new AsyncPermissionCommand(_securityService, _audit, "Recipe.Delete", parameter => HardDeleteAsync((parameter as RecycleBinItem)!));
    private AsyncPermissionCommand? _hardDeleteCommand;

    [PermissionCommand("Recipe.Create")]
    private async Task RestoreAsync(RecycleBinItem item)
    {
        // A null or non-item parameter is ignored.
        if (item == null)
        {
            return;
        }

        await _recycleBinService.RestoreAsync(item.ItemId);
        await LoadItemsAsync();
    }

    [PermissionCommand("Recipe.Delete", RequireJustification = true)]
    private async Task HardDeleteAsync(RecycleBinItem item)
    {
        if (item == null)
        {
            return;
        }

        await _recycleBinService.HardDeleteAsync(item.ItemId);
        await LoadItemsAsync();
    }

    [RelayCommand]
    private async Task CleanupExpiredAsync()
    {
        // Cleanup chooses the expired entries on the service side; afterwards the list is
        // refetched to show what remains.
        await _recycleBinService.CleanupExpiredAsync();
        await LoadItemsAsync();
    }
}
