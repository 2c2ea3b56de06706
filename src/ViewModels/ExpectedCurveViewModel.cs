/*
 * Builds a step-shaped line chart of recipe setpoints from a process step grid and keeps its
 * colors in line with the current WPF theme. UpdateFromGrid takes per-step widths from the single
 * StepDuration row, or width 1 per step if there is none. It fills the series picker on its first
 * call and draws each selected row with two points per step. The last grid is cached, so
 * SetCurveColors or toggling a series' IsSelected rebuilds the chart from it. Series colors are
 * lightened or darkened until they reach a 3:1 contrast against the plot background.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SDM.Process.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using Plugin.Platform.Recipe.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// 从 ProcessStepGridViewModel 网格数据构建 OxyPlot 步进图模型。
/// </summary>
public sealed class ExpectedCurveViewModel : ObservableObject
{
    /// <summary>
    /// Filled only while empty, so rows that appear in later grids get no entry, and entries whose
    /// key is missing from a later grid are skipped when drawing.
    /// </summary>
    public ObservableCollection<CurveSeriesItem> SeriesItems { get; } = [];
    /// <summary>
    /// Holds only non-blank colors; keys without an entry fall back to whatever
    /// RecipeCurveColors.Resolve gives for a null custom color.
    /// </summary>
    private readonly Dictionary<RecipeFieldKey, string> _curveColors = [];
    /// <summary>
    /// Null until the first UpdateFromGrid; SetCurveColors and selection changes redraw from this
    /// grid.
    /// </summary>
    private ProcessStepGridViewModel? _lastGrid;

    /// <summary>加载工艺模板配色，必须在转 Plot/Table 前调用。</summary>
    public void SetCurveColors(IReadOnlyDictionary<RecipeFieldKey, string> colors)
    {
        // Cleared first, so a key left out of the new map goes back to its default color.
        _curveColors.Clear();
        if (colors is null) return;
        foreach (var pair in colors)
        {
            if (!string.IsNullOrWhiteSpace(pair.Value))
                _curveColors[pair.Key] = pair.Value;
        }
        // Before any grid is loaded the colors are only stored and take effect on the first
        // UpdateFromGrid.
        if (_lastGrid is not null) UpdateFromGrid(_lastGrid);
    }


    /// <summary>
    /// Starts as an empty chart with both axes, themed from application resources.
    /// </summary>
    private PlotModel _plotModel = CreateEmptyModel();
    public PlotModel PlotModel
    {
        get => _plotModel;
        private set => SetProperty(ref _plotModel, value);
    }

    private string _durationStatusText = Loc.T("Recipe.Curve.DurationMissing", "未配置步骤时长，横轴按步骤等宽显示");
    public string DurationStatusText
    {
        get => _durationStatusText;
        private set => SetProperty(ref _durationStatusText, value);
    }

    /// <summary>grid 是真相源。每次都全量重建模型。</summary>
    public void UpdateFromGrid(ProcessStepGridViewModel grid)
    {
        // A null grid is ignored and the previous chart stays on screen.
        if (grid is null) return;

        _lastGrid = grid;

        var durationSelectors = grid.Rows
            .Where(row => row.Role == RecipeFieldRole.StepDuration)
            .ToList();
        if (durationSelectors.Count > 1)
        {
            throw new InvalidOperationException(
                "配方 Profile 配置错误：StepDuration 角色只能声明一个字段，当前为 " +
                string.Join(", ", durationSelectors.Select(row => row.Key.Value)) + "。");
        }

        var timeRow = durationSelectors.SingleOrDefault();
        var stepDurations = GetStepDurations(grid.StepCount, timeRow);

        DurationStatusText = timeRow is null
            ? Loc.T("Recipe.Curve.DurationMissing", "未配置步骤时长，横轴按步骤等宽显示")
            : string.Format(
                CultureInfo.CurrentCulture,
                Loc.T("Recipe.Curve.DurationSource", "时间轴：{0}"),
                string.IsNullOrWhiteSpace(timeRow.Name) ? timeRow.Key.Value : timeRow.Name);

        // Seeds on the first call only; SeriesItems.Count grows as items are added, so of five
        // numeric rows the first three start selected and the other two do not.
        if (!SeriesItems.Any())
        {
            var defaultCandidates = grid.Rows.Where(r => r.FieldType == FieldType.Number).ToList();
            foreach (var row in defaultCandidates)
            {
                // 默认选中：数值参数前三行
                var item = new CurveSeriesItem
                {
                    Key = row.Key,
                    Name = row.Name,
                    Unit = row.Unit,
                    IsSelected = SeriesItems.Count < 3
                };
                // Every seeded item is watched so that ticking or unticking it redraws the chart.
                item.PropertyChanged += OnSeriesItemPropertyChanged;
                SeriesItems.Add(item);
            }
        }

        var model = CreateEmptyModel();

        // CreateEmptyModel always adds a bottom axis, so First finds one.
        var xAxis = model.Axes.First(axis => axis.Position == AxisPosition.Bottom);
        xAxis.Title = timeRow is null ? Loc.T("Recipe.Curve.AxisStep", "步骤") : Loc.T("Recipe.Curve.AxisTime", "时间 (s)");

        // Series are drawn in SeriesItems order, not in grid row order.
        foreach (var item in SeriesItems.Where(x => x.IsSelected))
        {
            var row = grid.Rows.FirstOrDefault(r => r.Key == item.Key);
            if (row is null) continue;

            var series = new LineSeries
            {
                Title = string.IsNullOrWhiteSpace(item.Name) ? item.Key.Value : item.Name,
                StrokeThickness = 2,
                MarkerType = MarkerType.None,
                Tag = item.Key,
                Color = ResolveSeriesColor(item.Key)
            };

            // x is the running sum of step widths. Each step adds a start and an end point at the
            // same y, so the jump between steps is vertical. With widths 10 and 5 and values 20
            // and 30, the points are (0,20), (10,20), (10,30), (15,30).
            double x = 0;
            for (var i = 0; i < grid.StepCount; i++)
            {
                var duration = stepDurations[i];
                var rawValue = row.Steps[i]?.Value;
                // Values are parsed with the invariant culture. Empty or unparsable cells still
                // advance x but get NaN points, which break the line for that step.
                if (!double.TryParse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var y))
                {
                    series.Points.Add(new DataPoint(x, double.NaN));
                    x += duration;
                    series.Points.Add(new DataPoint(x, double.NaN));
                    continue;
                }

                series.Points.Add(new DataPoint(x, y));
                x += duration;
                series.Points.Add(new DataPoint(x, y));
            }

            model.Series.Add(series);
        }

        // true makes OxyPlot re-read the new series data before the model is handed to the view.
        model.InvalidatePlot(true);
        PlotModel = model;
    }

    private void OnSeriesItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes trigger a rebuild; Name, Unit and Key do not raise change
        // events.
        if (e.PropertyName == nameof(CurveSeriesItem.IsSelected))
            UpdateFromGrid(_lastGrid!);
    }

    /// <summary>
    /// Re-themes the current model in place with custom series colors; false redraws without
    /// updating the data.
    /// </summary>
    public void ApplyThemeColors(FrameworkElement? resourceScope = null)
    {
        ApplyThemeColors(PlotModel, resourceScope, ResolveSeriesColor);
        PlotModel.InvalidatePlot(false);
    }

    /// <summary>
    /// The custom color, or null, goes through Resolve; if the result is not a parseable RGB value,
    /// a fixed blue is used.
    /// </summary>
    private OxyColor ResolveSeriesColor(RecipeFieldKey key)
    {
        _curveColors.TryGetValue(key, out var customColor);
        var resolved = RecipeCurveColors.Resolve(key, customColor);
        return RecipeCurveColors.TryParseRgb(resolved, out var r, out var g, out var b)
            ? OxyColor.FromRgb(r, g, b)
            : OxyColor.FromRgb(75, 141, 248);
    }

    /// <summary>
    /// The new model has no series yet, so the color lambda passed here is never called; it only
    /// fills the required parameter.
    /// </summary>
    private static PlotModel CreateEmptyModel()
    {
        var model = new PlotModel();
        ApplyThemeColors(model, null, static key =>
        {
            var resolved = RecipeCurveColors.Resolve(key, null);
            return RecipeCurveColors.TryParseRgb(resolved, out var r, out var g, out var b)
                ? OxyColor.FromRgb(r, g, b)
                : OxyColor.FromRgb(75, 141, 248);
        });
        return model;
    }

    /// <summary>
    /// Looks up theme brushes, adds the bottom and left axes if missing with a minimum of 0, then
    /// recolors every axis and every tagged line series.
    /// </summary>
    private static void ApplyThemeColors(PlotModel model, FrameworkElement? resourceScope, Func<RecipeFieldKey, OxyColor> resolveSeriesColor)
    {
        var border = GetThemeOxyColor(resourceScope, "Brush.Border.Normal", OxyColor.FromRgb(120, 130, 145));
        var primaryText = GetThemeOxyColor(resourceScope, "Brush.Text.Primary", OxyColors.White);
        var secondaryText = GetThemeOxyColor(resourceScope, "Brush.Text.Secondary", OxyColor.FromRgb(180, 180, 180));
        var gridColor = GetThemeOxyColor(resourceScope, "Brush.Chart.Grid", OxyColor.FromRgb(64, 70, 84));
        var plotBackground = GetThemeOxyColor(resourceScope, "Brush.Bg.CardInner", OxyColor.FromRgb(37, 44, 58));

        model.Background = OxyColors.Transparent;
        model.PlotAreaBackground = plotBackground;
        model.PlotAreaBorderColor = border;
        model.TextColor = primaryText;
        model.TitleColor = primaryText;
        // Resets the bottom title to the time caption; UpdateFromGrid overrides it afterwards when
        // there is no duration row.
        EnsureAxis(model, AxisPosition.Bottom, Loc.T("Recipe.Curve.AxisTime", "时间 (s)"), 0);
        EnsureAxis(model, AxisPosition.Left, Loc.T("Recipe.Curve.AxisSetpoint", "设定值"), 0);

        foreach (var axis in model.Axes)
        {
            axis.TitleColor = secondaryText;
            axis.AxislineColor = border;
            axis.TicklineColor = border;
            axis.TextColor = secondaryText;
            axis.MajorGridlineStyle = LineStyle.Solid;
            axis.MajorGridlineColor = gridColor;
            // Minor gridlines reuse the grid color at alpha 80 so they read fainter than the major
            // ones.
            axis.MinorGridlineColor = WithAlpha(gridColor, 80);
        }

        foreach (var series in model.Series)
        {
            // Only line series tagged with a RecipeFieldKey are recolored; that tag is set in
            // UpdateFromGrid.
            if (series is LineSeries line && line.Tag is RecipeFieldKey key)
                line.Color = EnsureContrast(resolveSeriesColor(key), plotBackground);
        }
    }

    /// <summary>
    /// Returns the color unchanged at a contrast ratio of 3 or more. Otherwise it mixes in white on
    /// a dark background or black on a light one, in steps of 0.1, and falls back to pure white or
    /// black.
    /// </summary>
    private static OxyColor EnsureContrast(OxyColor foreground, OxyColor background)
    {
        if (GetContrastRatio(foreground, background) >= 3) return foreground;

        var target = GetRelativeLuminance(background) < 0.5 ? OxyColors.White : OxyColors.Black;
        for (var amount = 0.1; amount <= 1.0; amount += 0.1)
        {
            var blended = OxyColor.FromRgb(
                Blend(foreground.R, target.R, amount),
                Blend(foreground.G, target.G, amount),
                Blend(foreground.B, target.B, amount));
            if (GetContrastRatio(blended, background) >= 3) return blended;
        }
        return target;
    }

    /// <summary>
    /// Linear mix rounded to a byte: source 100 toward 255 at 0.2 gives 100 + 31 = 131.
    /// </summary>
    private static byte Blend(byte source, byte target, double amount) =>
        (byte)Math.Round(source + ((target - source) * amount));

    /// <summary>
    /// The ratio of the lighter to the darker luminance, each plus 0.05, so it runs from 1 for
    /// equal colors to 21 for black against white.
    /// </summary>
    private static double GetContrastRatio(OxyColor first, OxyColor second)
    {
        var lighter = Math.Max(GetRelativeLuminance(first), GetRelativeLuminance(second));
        var darker = Math.Min(GetRelativeLuminance(first), GetRelativeLuminance(second));
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Relative luminance with the sRGB/WCAG channel weights on linearized channels; the result is
    /// 0 for black and 1 for white.
    /// </summary>
    private static double GetRelativeLuminance(OxyColor color) =>
        0.2126 * ToLinear(color.R) + 0.7152 * ToLinear(color.G) + 0.0722 * ToLinear(color.B);

    /// <summary>
    /// Undoes sRGB gamma: small values are scaled linearly, larger ones go through the 2.4 power
    /// curve.
    /// </summary>
    private static double ToLinear(byte component)
    {
        var value = component / 255.0;
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Only a LinearAxis at the position counts as existing. The title is overwritten on every
    /// call, and a null minimum leaves the axis minimum alone.
    /// </summary>
    private static void EnsureAxis(PlotModel model, AxisPosition position, string title, double? minimum)
    {
        var axis = model.Axes.FirstOrDefault(x => x.Position == position) as LinearAxis;
        if (axis is null)
        {
            axis = new LinearAxis { Position = position };
            model.Axes.Add(axis);
        }

        axis.Title = title;
        if (minimum is not null) axis.Minimum = minimum.Value;
    }

    /// <summary>
    /// Looks in the given element's resources first, then the application's, then uses the
    /// fallback. Only solid brushes are used, and their alpha is kept.
    /// </summary>
    private static OxyColor GetThemeOxyColor(FrameworkElement? resourceScope, string resourceKey, OxyColor fallback)
    {
        if (resourceScope?.TryFindResource(resourceKey) is SolidColorBrush brush)
            return OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);

        if (Application.Current?.TryFindResource(resourceKey) is SolidColorBrush appBrush)
            return OxyColor.FromArgb(appBrush.Color.A, appBrush.Color.R, appBrush.Color.G, appBrush.Color.B);

        return fallback;
    }

    private static OxyColor WithAlpha(OxyColor color, byte alpha) =>
        OxyColor.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Every step defaults to width 1. With a duration row, each parsed non-negative value is used
    /// as is, and a blank, unparsable or negative value becomes 0, which collapses that step to a
    /// vertical jump.
    /// </summary>
    private static double[] GetStepDurations(int stepCount, ResourceRow? timeRow)
    {
        var durations = new double[stepCount];
        for (var i = 0; i < stepCount; i++)
            durations[i] = 1.0;

        if (timeRow is null) return durations;

        for (var i = 0; i < stepCount; i++)
        {
            var rawValue = timeRow.Steps[i]?.Value;
            if (double.TryParse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0)
                durations[i] = seconds;
            else
                durations[i] = 0;
        }

        return durations;
    }
}

/// <summary>Plot 图例曲线选择条目，配置项来自配方模板 NUMBER 行。</summary>
public sealed class CurveSeriesItem : ObservableObject
{
    /// <summary>
    /// Key, Name and Unit are set once while seeding and raise no change notifications; only
    /// IsSelected notifies.
    /// </summary>
    public RecipeFieldKey Key { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
