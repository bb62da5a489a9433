/*
 * Models one category with a three-state checkbox that stays in sync with its child program
 * checkboxes. Setting Selection to true or false pushes that value down to loaded programs, and
 * each program change recomputes Selection from how many programs are checked. The shared
 * _suppress flag keeps these two directions from triggering each other. Programs are loaded lazily
 * through the supplied callback on first expansion, and user-driven changes are reported through
 * the changed callback.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoRia.Conteudos.App;

/// <summary>Uma categoria com estado de checkbox trio: marcada / desmarcada / parcial.</summary>
public sealed partial class CategoryItem : ObservableObject
{
    private readonly Action<CategoryItem> _changed;
    private readonly Func<CategoryItem, Task> _loadPrograms;
    private int _partialCount;
    /// <summary>
    /// Set while this class changes Selection or program checks itself, so the resulting change
    /// handlers skip their sync and the changed callback.
    /// </summary>
    private bool _suppress;

    public CategoryItem(string name, bool? selection, int partialCount,
        Action<CategoryItem> changed, Func<CategoryItem, Task> loadPrograms)
    {
        Name = name;
        this.selection = selection;
        _partialCount = partialCount;
        _changed = changed;
        _loadPrograms = loadPrograms;

        Group = name.StartsWith("PROGRAMETES", StringComparison.OrdinalIgnoreCase) ? "Programetes"
              : name.StartsWith("PROGRAMAS", StringComparison.OrdinalIgnoreCase) ? "Programas"
              : name.StartsWith("FIM DE SEMANA", StringComparison.OrdinalIgnoreCase) ? "Fim de semana" : "Outros";
        // Display keeps the text after the first " - ", e.g. "PROGRAMAS - Manhã" gives "Manhã"
        // (and Group "Programas").
        Display = name.Contains(" - ") ? name[(name.IndexOf(" - ", StringComparison.Ordinal) + 3)..] : name;
    }

    public string Name { get; }
    public string Group { get; }
    public string Display { get; }
    public bool ProgramsLoaded { get; private set; }

    /// <summary>Tri-estado do checkbox da categoria: true=todos, false=nenhum, null=parcial.</summary>
    [ObservableProperty] private bool? selection;

    [ObservableProperty] private bool isExpanded;

    public ObservableCollection<ProgramItem> Programs { get; } = new();

    [ObservableProperty] private string info = "";
    [ObservableProperty] private string loadingText = "";

    /// <summary>
    /// In the partial state the count comes from the real checks once programs are loaded,
    /// otherwise from the partialCount given at construction.
    /// </summary>
    public string SelectionText => Selection switch
    {
        true => "todos os programas",
        null => $"{(ProgramsLoaded ? Programs.Count(p => p.IsSelected) : _partialCount)} programa(s) marcado(s)",
        _ => "",
    };

    public void SetPrograms(IEnumerable<string> names, ISet<string> partial)
    {
        _suppress = true;
        Programs.Clear();
        foreach (var name in names)
            Programs.Add(new ProgramItem(name, Selection == true || (Selection == null && partial.Contains(name)), OnProgramChanged));
        ProgramsLoaded = true;
        _suppress = false;
        OnPropertyChanged(nameof(SelectionText));
    }

    private void OnProgramChanged(ProgramItem item)
    {
        if (_suppress) return;
        var count = Programs.Count(p => p.IsSelected);
        _suppress = true;
        // E.g. 2 of 5 checked gives null, 0 gives false, 5 gives true; suppressed so
        // OnSelectionChanged neither pushes this back down nor calls the changed callback again.
        Selection = count == 0 ? false : count == Programs.Count ? true : null;
        _suppress = false;
        OnPropertyChanged(nameof(SelectionText));
        _changed(this);
    }

    /// <summary>Programas marcados nominalmente.</summary>
    public IEnumerable<string> SelectedProgramNames =>
        Programs.Where(p => p.IsSelected).Select(p => p.Name);

    partial void OnSelectionChanged(bool? value)
    {
        OnPropertyChanged(nameof(SelectionText));
        if (_suppress) return;
        // A null (partial) value leaves program checks untouched; unloaded programs take their
        // state from Selection later in SetPrograms.
        if (value is { } v && ProgramsLoaded)
        {
            _suppress = true;
            foreach (var p in Programs) p.IsSelected = v;
            _suppress = false;
        }
        _changed(this);
    }

    partial void OnIsExpandedChanged(bool value)
    {
        // The load task is started without being awaited.
        if (value && !ProgramsLoaded)
            _ = _loadPrograms(this);
    }
}
