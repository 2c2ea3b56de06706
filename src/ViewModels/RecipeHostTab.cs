namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// 配方宿主页的标签页，按显示顺序排列（SelectedTabIndex 即其序号）。
/// </summary>
public enum RecipeHostTab
{
    RecipeList,
    Editor,
    VisionConfiguration,
    RecycleBin,
}
