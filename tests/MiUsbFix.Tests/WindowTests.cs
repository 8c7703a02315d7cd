using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GarroTra;
using MiUsbFix;
using Xunit;

/// <summary>Runs in a test process of its own (test.sh): under Mono, the shown main window
/// disturbed the later in-process WinForms test of the UltraViewer button now and then.</summary>
[Trait("Category", "window")]
public class WindowTests
{
    static IEnumerable<Control> All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    [Fact]
    public void WindowOpensDisconnectedAskingForActivationAndItsTitleBarDrags()
    {
        using (var window = new MainWindow())
        {
            window.Show();
            var texts = All(window).Select(control => control.Text).ToList();
            Assert.Contains("ALMERIO TÉCNICO", texts);
            Assert.Contains("● DESCONECTADO", texts);
            Assert.Contains(Pilot.Server + ":40009", texts);
            Assert.Contains("ATIVAR ESTE PC", texts);
            Assert.Contains("1.0.0 · Windows", texts);
            typeof(AlmerioWindow).GetMethod("DragTitle", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window, new object[] { window, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            // Closed as the close button does, so its device timer stops with it.
            window.Close();
        }
    }
}
