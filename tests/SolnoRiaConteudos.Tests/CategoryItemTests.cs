/*
 * Checks that CategoryItem's three-state Selection follows its programs: null when only some are
 * marked and true when all are. Setting Selection pushes the value down to every program.
 */
using SolnoRia.Conteudos.App;

namespace SolnoRia.Conteudos.Tests;

public sealed class CategoryItemTests
{
    [Fact]
    public void ProgramsOneByOne_GiveTheThreeStates()
    {
        var changes = 0;
        // The counter callback must run once for each program toggle.
        var category = new CategoryItem("PROGRAMAS - Manhã", false, 0, _ => changes++, _ => Task.CompletedTask);
        category.SetPrograms(new[] { "A", "B" }, new HashSet<string>());

        // With one of two programs marked, the selection is mixed and reads as null.
        category.Programs[0].IsSelected = true;
        Assert.Null(category.Selection);
        Assert.Equal(1, changes);
        category.Programs[1].IsSelected = true;
        Assert.True(category.Selection);
        Assert.Equal(2, changes);

        category.Selection = false;
        Assert.All(category.Programs, p => Assert.False(p.IsSelected));
        category.Selection = true;
        Assert.All(category.Programs, p => Assert.True(p.IsSelected));

        var saved = new CategoryItem("FIM DE SEMANA - Sábado", null, 1, _ => { }, _ => Task.CompletedTask);
        // Only B is in the saved set, so only B comes back marked and the text counts one.
        saved.SetPrograms(new[] { "A", "B" }, new HashSet<string> { "B" });
        Assert.Equal(new[] { "B" }, saved.SelectedProgramNames);
        Assert.Equal("1 programa(s) marcado(s)", saved.SelectionText);
    }
}
