using System;

namespace Plugin.Platform.Recipe.Navigation;

/// <summary>
/// Recipe 간 UI 이벤트 전달 인터페이스.
/// RecipeViewModel(Entry 탭)에서 에디터 열기 요청 시 사용.
/// 같은 플러그인 내부 ViewModel 간 통신에만 사용해야 하며,
/// 플러그인 간 통신은 Foundation 계약을 통해 수행해야 한다.
/// </summary>
public interface IRecipeEventCoordinator
{
    /// <summary>
    /// Entry 탭에서 해당 레시피 편집기 열기 요청 시 발행.
    /// RecipeEditorViewModel이 구독하여 바인딩 처리.
    /// </summary>
    event Action<Guid> OpenRecipeEditorRequested;

    /// <summary>
    /// 편집기에서 Config 저장 완료 시 발행.
    /// RecipeViewModel이 구독하여 정규화(normalize) 수행.
    /// </summary>
    event Action CfgSaved;

    /// <summary>
    /// Entry 탭에서 편집기 열기 요청 발행.
    /// </summary>
    void RequestOpenRecipeEditor(Guid recipeId);

    /// <summary>
    /// 편집기에서 저장 완료 발행.
    /// </summary>
    void NotifyCfgSaved();
}
