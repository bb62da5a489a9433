using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoRia.Conteudos.App;

/// <summary>Um programa dentro de uma categoria, marcado ou não individualmente.</summary>
public sealed partial class ProgramItem : ObservableObject
{
    private readonly Action<ProgramItem> _changed;

    public ProgramItem(string name, bool isSelected, Action<ProgramItem> changed)
    {
        Name = name;
        // Assigns the field directly so that the constructor never invokes the change callback.
        this.isSelected = isSelected;
        _changed = changed;
    }

    public string Name { get; }

    [ObservableProperty] private bool isSelected;

    partial void OnIsSelectedChanged(bool value) => _changed(this);
}
