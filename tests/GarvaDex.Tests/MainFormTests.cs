namespace GarvaDex.Tests;

public class MainFormTests {
    [Fact]
    public void MainFormListsOnlyTheKnownProducts() {
        string[]? listed = null;
        // Windows Forms runs on its own STA thread, as Program.Main's does.
        Thread thread = new(() => {
            using MainForm form = new("GarvaDex test");
            form.Show();
            ListView list = Descendants(form).OfType<ListView>().Single();
            listed = list.Items.Cast<ListViewItem>().Select(item => item.SubItems[0].Text + "@" + item.SubItems[1].Text).ToArray();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Assert.Equal(["MapStandalone@10.18.0.7", "MicroStation@24.0.2.123", "OpenRoadsDesigner@10.17.2.61"], listed);
    }

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
}
