using SDM.Plugin.SDK.Recipe;
using SDM.Process.Models;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// 레시피 필드 그룹 매핑 정책.
/// 1) meta/system key는 항상 meta.
/// 2) 프로파일의 FieldGroupMap 지정이 있으면 최우선.
/// 3) 가스 관련 step fallback은 gas, 그 외는 meta.
/// </summary>
public static class RecipeFieldGrouping
{
    public static string MapGroupId(ProcessStepKey key, IRecipeProfileDef? profile)
    {
        // Identity keys are checked before the profile map, so a profile cannot move recipe name,
        // slot, vision model or dispenser program out of meta.
        if (key is ProcessStepKey.RecipeName or ProcessStepKey.SourceSlot
            or ProcessStepKey.VisionModelId or ProcessStepKey.VisionModelVer
            or ProcessStepKey.DispenserProgram)
        {
            return "meta";
        }

        // A blank or whitespace group id in the profile map counts as unset and falls through to
        // the defaults.
        if (profile is not null && profile.FieldGroupMap.TryGetValue(key, out var gid)
            && !string.IsNullOrWhiteSpace(gid))
        {
            return gid;
        }

        if (key is ProcessStepKey.RecipeN2Enable or ProcessStepKey.RecipeGasFlowValue)
        {
            return "gas";
        }

        // Any key without a profile entry and outside the gas pair lands in meta.
        return "meta";
    }
}
