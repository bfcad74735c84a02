using System.IO;
using System.Text.Json;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.RadialMenu;

/// <summary>
/// The settings window's tool layout: the order and visibility of the radial menu's main tools and
/// of the subtools under each.
/// </summary>
public sealed class ToolLayoutSettings
{
    public List<ToolLayoutItem> Tools { get; set; } = new();
}

/// <summary>
/// A main tool, keyed by its layout id (LayoutVisibilityCatalog), such as "tool.pen".
/// </summary>
public sealed class ToolLayoutItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IconAssetPath { get; set; } = string.Empty;
    public int Order { get; set; }
    public bool IsVisible { get; set; } = true;
    public List<SubtoolLayoutItem> Subtools { get; set; } = new();
}

/// <summary>
/// A subtool, keyed by its radial sub-option id, such as "arrow_pen".
/// </summary>
public sealed class SubtoolLayoutItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string IconAssetPath { get; set; } = string.Empty;
    public int Order { get; set; }
    public bool IsVisible { get; set; } = true;
}

/// <summary>
/// Builds the default layout from the radial menu's sectors and submenus, and keeps the user's
/// layout in tool-layout.json beside the preferences.
/// </summary>
public sealed class ToolLayoutService
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    public ToolLayoutService(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuickPen",
            "tool-layout.json");
    }

    /// <summary>
    /// Every sector that has a layout id, in the given order, each with its submenu options; names
    /// and icons come from the submenu map and the tool hierarchy.
    /// </summary>
    public ToolLayoutSettings CreateDefault(
        IReadOnlyList<RadialMenuSector> mainSectorOrder,
        IReadOnlyDictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>> submenuMap,
        ToolHierarchyDefinition toolHierarchy)
    {
        var settings = new ToolLayoutSettings();
        foreach (var sector in mainSectorOrder)
        {
            if (!LayoutVisibilityCatalog.TryGetMainId(sector, out var mainId))
            {
                continue;
            }

            var options = submenuMap.TryGetValue(sector, out var found) ? found : Array.Empty<RadialSubOption>();
            settings.Tools.Add(new ToolLayoutItem
            {
                Id = mainId,
                Name = sector.ToString(),
                IconAssetPath = toolHierarchy.ResolveMainIconPath(sector, new ToolSelectionState(), drawingsVisible: true),
                Order = settings.Tools.Count,
                Subtools = options.Select((option, index) => new SubtoolLayoutItem
                {
                    Id = option.Id,
                    Name = option.Label,
                    IconAssetPath = option.IconAssetPath,
                    Order = index
                }).ToList()
            });
        }

        return settings;
    }

    /// <summary>
    /// The saved layout checked against the defaults: its order and visibility are kept for the
    /// tools and subtools that still exist, anything new is appended, and anything unknown is
    /// dropped. A missing or unreadable file gives the defaults.
    /// </summary>
    public ToolLayoutSettings LoadOrDefault(
        IReadOnlyList<RadialMenuSector> mainSectorOrder,
        IReadOnlyDictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>> submenuMap,
        ToolHierarchyDefinition toolHierarchy)
    {
        var defaults = CreateDefault(mainSectorOrder, submenuMap, toolHierarchy);
        ToolLayoutSettings? saved = null;
        try
        {
            if (File.Exists(_filePath))
            {
                saved = JsonSerializer.Deserialize<ToolLayoutSettings>(File.ReadAllText(_filePath), SerializerOptions);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to load tool layout file '{_filePath}'.", ex);
        }

        if (saved?.Tools is not { Count: > 0 })
        {
            return defaults;
        }

        foreach (var tool in defaults.Tools)
        {
            var savedTool = saved.Tools.FirstOrDefault(item => string.Equals(item?.Id, tool.Id, StringComparison.OrdinalIgnoreCase));
            tool.Order = savedTool?.Order ?? int.MaxValue;
            tool.IsVisible = savedTool?.IsVisible ?? true;
            foreach (var subtool in tool.Subtools)
            {
                var savedSubtool = savedTool?.Subtools?.FirstOrDefault(item => string.Equals(item?.Id, subtool.Id, StringComparison.OrdinalIgnoreCase));
                subtool.Order = savedSubtool?.Order ?? int.MaxValue;
                subtool.IsVisible = savedSubtool?.IsVisible ?? true;
            }

            Renumber(tool.Subtools, item => item.Order, (item, order) => item.Order = order);
        }

        Renumber(defaults.Tools, item => item.Order, (item, order) => item.Order = order);
        return defaults;
    }

    public void Save(ToolLayoutSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, SerializerOptions));
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save tool layout file '{_filePath}'.", ex);
        }
    }

    /// <summary>
    /// Orders 0, 1, 2… in the saved order; items the saved layout lacks keep their default order
    /// after the rest, since OrderBy is stable.
    /// </summary>
    private static void Renumber<T>(List<T> items, Func<T, int> order, Action<T, int> setOrder)
    {
        var ordered = items.OrderBy(order).ToList();
        items.Clear();
        for (var index = 0; index < ordered.Count; index++)
        {
            setOrder(ordered[index], index);
            items.Add(ordered[index]);
        }
    }
}
