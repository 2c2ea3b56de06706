/*
 * Tests how the recipe field dictionary is built, saved and used. Built-in defaults, the active
 * profile's fields and path overrides, and files written through the JSON store are merged, and
 * entries for keys outside the profile are dropped. Other tests cover the boundary validator,
 * which checks recipe data against field bounds, and the resolver that must find exactly one
 * active profile. Each test builds its own TestHost, so files written in one test do not reach
 * another.
 */
using System.Globalization;
using System.IO;
using Plugin.Platform.Recipe.Example;
using Plugin.Platform.Recipe.Services;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Recipe;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using static Plugin.Platform.Recipe.Tests.SwitchAndRestoreTests;

namespace Plugin.Platform.Recipe.Tests;

/// <summary>Jobs 10, 11 and 14: field dictionary, boundary check, profile resolution.</summary>
public sealed class FieldDictionaryTests
{
    /// <summary>
    /// Writes through the host's JSON store to the path the dictionary reads from, so the next
    /// dictionary load picks the file up.
    /// </summary>
    private static void WriteFile(TestHost host, string path, object content) => host.Get<IJsonStore>().WriteAtomic(path, content);

    [Fact]
    public async Task Field_dictionary_merges_defaults_profile_path_overrides_and_the_override_file()
    {
        using var host = new TestHost();
        var paths = host.Get<RecipeStoragePathService>();
        WriteFile(host, paths.FieldDictionaryPath(), new[]
        {
            new RspCfgDef { Key = SampleRecipeProfile.Temperature, DisplayName = "T", StepKeyType = KeyType.Step, Type = FieldType.Number, IsEnabled = true },
            new RspCfgDef { Key = new RecipeFieldKey("Foreign"), DisplayName = "outside the profile" },
        });
        var dictionary = await host.Get<IRecipeFieldDictionary>().GetFieldDictionaryAsync();

        // Step comes from the built-in defaults, Pressure from the profile, and the GasOn setpoint
        // path from the profile's path overrides, so one assertion covers each source.
        Assert.Equal("步骤", dictionary[RecipeFieldKeys.Step].DisplayName);
        Assert.Equal("压力", dictionary[SampleRecipeProfile.Pressure].DisplayName);
        Assert.Equal("Recipe/GasOn", dictionary[SampleRecipeProfile.GasOn].SetpointVariable.Value);
        var temperature = dictionary[SampleRecipeProfile.Temperature];
        // The file entry wins for Temperature: its display name T replaces the profile's, and
        // because it sets no MaxValue, MaxValue is null. GridOrder is 100.
        Assert.Equal(("T", 100, null), (temperature.DisplayName, temperature.GridOrder, temperature.MaxValue));
        // Keys the profile does not define are dropped even when the override file lists them,
        // which leaves 9 entries.
        Assert.False(dictionary.ContainsKey(new RecipeFieldKey("Foreign")));
        Assert.Equal(9, dictionary.Count);
    }

    [Fact]
    public async Task Profile_path_overrides_rewrite_setpoint_and_process_value_paths()
    {
        using var host = new TestHost();

        var temperature = (await host.Get<IRecipeFieldDictionary>().GetFieldDictionaryAsync())[SampleRecipeProfile.Temperature];

        // The profile rewrites both the setpoint path and the process value path of a field.
        Assert.Equal("Recipe/Chamber/Temperature", temperature.SetpointVariable.Value);
        Assert.Equal("Chamber/Temperature.PV", temperature.ProcessValueVariable.Value);
    }

    [Fact]
    public async Task Groups_key_mappings_and_tool_capability_come_from_defaults_profile_and_files()
    {
        using var host = new TestHost();
        var paths = host.Get<RecipeStoragePathService>();
        var dictionary = host.Get<IRecipeFieldDictionary>();
        WriteFile(host, paths.KeyMappingsPath(), new[]
        {
            new KeyMapping { VisibleGroups = { "process", "unknown" }, FieldOverrides = { [SampleRecipeProfile.Pressure] = "x", [new RecipeFieldKey("Foreign")] = "y" } },
        });
        WriteFile(host, paths.CapabilityPath(), new[] { new ToolCapability { ToolModel = "M1", Chamber = "A" } });

        var groups = await dictionary.GetGroupDefinitionsAsync();
        // Assert.Single also checks that the file's single mapping is loaded as exactly one
        // mapping.
        var mapping = Assert.Single(await dictionary.GetKeyMappingsAsync());

        Assert.Equal(new[] { "meta", "process", "time" }, groups.Select(g => g.GroupId));
        // The unknown group and the Foreign key are removed, so only entries that refer to known
        // groups and profile fields are kept.
        Assert.Equal(new[] { "process" }, mapping.VisibleGroups);
        Assert.Equal(new[] { SampleRecipeProfile.Pressure }, mapping.FieldOverrides.Keys);
        // Tool model and chamber are matched ignoring case. A chamber with no entry gives null.
        Assert.Equal("A", (await dictionary.GetToolCapabilityAsync("m1", "a", new List<string>()))!.Chamber);
        Assert.Null(await dictionary.GetToolCapabilityAsync("M1", "B", new List<string>()));
    }

    [Fact]
    public async Task Saving_keeps_profile_fields_and_a_second_step_duration_is_refused()
    {
        using var host = new TestHost();
        var dictionary = host.Get<IRecipeFieldDictionary>();
        var definitions = (await dictionary.GetFieldDictionaryAsync()).Values.ToList();
        definitions.Single(d => d.Key == SampleRecipeProfile.Pressure).MaxValue = 20;

        // The Foreign entry is added only to check that a save with an unknown key still goes
        // through.
        await dictionary.SaveFieldDictionaryAsync(definitions.Append(new RspCfgDef { Key = new RecipeFieldKey("Foreign") }).ToList());
        // Duration already holds the step duration role, so giving Temperature the same role makes
        // the next save fail.
        definitions.Single(d => d.Key == SampleRecipeProfile.Temperature).Role = RecipeFieldRole.StepDuration;

        Assert.Equal(20, (await dictionary.GetFieldDictionaryAsync())[SampleRecipeProfile.Pressure].MaxValue);
        await Assert.ThrowsAsync<InvalidOperationException>(() => dictionary.SaveFieldDictionaryAsync(definitions));
        // After the refused save, the dictionary still reports Param, so a rejected save stores
        // nothing.
        Assert.Equal(RecipeFieldRole.Param, (await dictionary.GetFieldDictionaryAsync())[SampleRecipeProfile.Temperature].Role);
    }

    [Fact]
    public async Task Boundary_validator_reports_values_outside_bounds_with_their_step()
    {
        using var host = new TestHost();
        var validator = host.Get<RecipeFieldBoundaryValidator>();

        var violations = await validator.ValidateAsync(
            """{"Pressure":-1,"Operator":"x","ProcessSteps":[{"Temperature":400},{"Temperature":"401","GasOn":true}]}""");

        Assert.Equal(new[] { ("压力", (string?)null, -1.0), ("温度", "Step2", 401.0) },
            violations.Select(v => (v.FieldName, (string?)v.StepLabel, v.ActualValue)));
        Assert.Empty(await validator.ValidateAsync(TwoSteps));
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE a comma is the decimal separator, so this block checks that "2.5" is still
        // read as 2.5 and not misread through the current culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            Assert.Empty(await validator.ValidateAsync("""{"Pressure":"2.5"}"""));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Each case is refused as a whole: empty text, a root that is not an object, malformed JSON,
    /// ProcessSteps that is not an array, a step that is not an object, and a numeric field whose
    /// text is not a number.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("[1]")]
    [InlineData("{not json")]
    [InlineData("""{"ProcessSteps":{}}""")]
    [InlineData("""{"ProcessSteps":[1]}""")]
    [InlineData("""{"Pressure":"high"}""")]
    public async Task Boundary_validator_refuses_bad_data(string dataJson)
    {
        using var host = new TestHost();

        await Assert.ThrowsAsync<InvalidDataException>(() => host.Get<RecipeFieldBoundaryValidator>().ValidateAsync(dataJson));
    }

    [Fact]
    public void Profile_resolver_has_one_active_profile_and_explains_zero_or_two()
    {
        using var host = new TestHost();
        var none = new RecipeProfileResolver(Array.Empty<IRecipeProfileDef>());
        var two = new RecipeProfileResolver(new[] { new SampleRecipeProfile("Pack.B"), new SampleRecipeProfile("Pack.A") });

        // The host registers exactly one profile, so RequireActive returns it.
        Assert.Equal("Demo.RecipePack", host.Get<IRecipeProfileResolver>().RequireActive().PluginId);
        Assert.False(none.IsValid);
        // With no profiles, the exception message is the resolver's Diagnostic text.
        Assert.Equal(none.Diagnostic, Assert.Throws<InvalidOperationException>(() => none.RequireActive()).Message);
        Assert.Null(two.ActiveProfile);
        // With two profiles none is active, and the diagnostic lists their ids sorted (Pack.A
        // before Pack.B), whatever order they were given in.
        Assert.EndsWith("Pack.A, Pack.B", two.Diagnostic);
    }
}
