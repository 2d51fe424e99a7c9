using System.Reflection;
using Evvilio.Host;
using Evvilio.Models.Database;
using Evvilio.Views;
using Mopups.Services;

namespace Evvilio.Tests;

// Circuits (control units), controllers and ghosts, on the phone's main thread with a data folder of their own.
[Collection("App data")]
public class CircuitsTests
{
    public CircuitsTests()
    {
        PhonePlatform.Install(Path.Combine(Path.GetTempPath(), "evvilio-circuits-" + Guid.NewGuid().ToString("N")));
        Application.Current ??= new Application();
        // The styles the pages take as static resources, as App.xaml's start gives them.
        if (!Application.Current.Resources.ContainsKey("BigTitleStyle"))
        {
            Application.Current.Resources.MergedDictionaries.Add(new GeneralDevicesStyle());
            Application.Current.Resources.MergedDictionaries.Add(new GeneralDevicesButtonStyle());
            // and the font names App.xaml holds.
            foreach (var font in new[] { "BoldFont", "ExtraBoldItalicFont", "LightFont" })
                Application.Current.Resources[font] = font;
        }
    }

    [Fact]
    public async Task ANewControllerIsStoredWithItsNumber()
    {
        PhonePlatform.Run(async () =>
        {
            var popup = new NewMandoControlPage("0X0A0B", false, 1);
            await MopupService.Instance.PushAsync(popup);
            popup.FindByName<Entry>("txtNumber").Text = "3";
            typeof(NewMandoControlPage).GetMethod("Save_Clicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(popup, new object[] { null, EventArgs.Empty });
            Assert.True(await popup.PopupClosedTask);
        });
        var mando = await new MandoController().GetByGUID("0X0A0B");
        Assert.Equal(3, mando.Number);
        Assert.Equal("Black", mando.Color);
    }
}
