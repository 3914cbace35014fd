using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelfareApp.Tests;

// Each picker through Mono's real dialog, as SelectFile shows it, chosen in and accepted from a timer.
public class DialogTests
{
    // Once the dialog is open: make the choice in it and press its OK; a dialog still open at the
    // next tick is closed, so that a test fails instead of hanging.
    private static Timer WhileOpen(Action<Form> choose)
    {
        var timer = new Timer { Interval = 500 };
        var accepted = false;
        timer.Tick += (sender, e) =>
        {
            // ToArray takes a snapshot, because closing a form changes OpenForms while it is being
            // enumerated.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToArray())
            {
                if (accepted)
                {
                    form.Close();
                    continue;
                }
                // This is set before choose runs, so a second visible form on the same tick is
                // closed instead of chosen in.
                accepted = true;
                choose(form);
                // The file dialog labels its accept button Open, and the other dialogs label it
                // OK.
                form.Controls.OfType<Button>().First(button => button.Text == "OK" || button.Text == "Open").PerformClick();
            }
        };
        timer.Start();
        // Disposing the timer at the end of the using block stops it.
        return timer;
    }

    [Fact]
    public void PicksFile()
    {
        var file = Scratch.MakePdf("picked.pdf", 1);
        var selectFile = new SelectFile();
        // Mono's dialog otherwise opens in the folder it last showed, and hangs on Open when that is gone.
        selectFile.ofd.InitialDirectory = Scratch.Dir;
        // The exact-type and empty-text checks pick the file-name box and skip the other combo
        // boxes in the dialog.
        using (WhileOpen(form => form.Controls.OfType<ComboBox>().Single(box => box.GetType() == typeof(ComboBox) && box.Text == "").Text = file))
        {
            Assert.Equal(file, selectFile.WOpenFile(""));
            // A default comes back without a dialog; one shown by mistake is closed and gives the last choice.
            Assert.Equal("invoice.pdf", selectFile.WOpenFile("invoice.pdf"));
        }
    }

    [Fact]
    public void PicksFolder()
    {
        using (WhileOpen(form =>
        {
            var tree = form.Controls.OfType<TreeView>().Single();
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(node => node.Text == "Personal");
        }))
        {
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), new SelectFile().WOpenFolder(""));
        }
    }

    [Fact]
    public void PicksColor()
    {
        var chosen = Color.Empty;
        using (WhileOpen(form =>
        {
            // Clicks one of the base colours (its Click is all that a click on it raises).
            var cell = form.Controls.Cast<Control>().Single(control => control.GetType().Name == "BaseColorControl").Controls[40];
            chosen = (Color)cell.GetType().GetProperty("InternalColor").GetValue(cell);
            // OnClick is protected on Control, so reflection is the only way to raise Click on the
            // cell.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cell, new object[] { EventArgs.Empty });
        }))
        {
            new SelectFile().WOpenColor(out var r, out var g, out var b);
            Assert.Equal(new[] { chosen.R.ToString(), chosen.G.ToString(), chosen.B.ToString() }, new[] { r, g, b });
        }
    }

    [Fact]
    public void PicksFont()
    {
        using (WhileOpen(form =>
        {
            var lists = form.Controls.OfType<ListBox>().ToArray();
            // This relies on the dialog's control order: the size list comes first, then style,
            // then font name.
            lists[0].SelectedItem = "12";
            lists[1].SelectedItem = "Bold";
            lists[2].SelectedItem = "DejaVu Serif";
        }))
        {
            new SelectFile().WOpenFont(out var name, out var style, out var size);
            Assert.Equal(new[] { "DejaVu Serif", "Bold", "12" }, new[] { name, style, size });
        }
    }
}
