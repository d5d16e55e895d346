/*
 * Covers the PIN setup window's rules and saving, unlocking the lock window, and the forgot-PIN
 * path. SavePin fills the three boxes, picks a timeout and clicks Save PIN, returning the shown
 * error text, or null on success. The reset test reads the code from console output captured while
 * the reset is requested, then tries a wrong code before the right one.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ClinicAgent.App;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Models;
using Xunit;
using static ClinicAgent.Tests.TestSupport;

namespace ClinicAgent.Tests;

public class PinTests
{
    private static string? SavePin(AppConfig config, string current, string pin, string confirm)
    {
        var window = new PinSetupWindow(config);
        window.Show();
        window.FindControl<TextBox>("CurrentPinBox")!.Text = current;
        window.FindControl<TextBox>("NewPinBox")!.Text = pin;
        window.FindControl<TextBox>("ConfirmPinBox")!.Text = confirm;
        // Index 2 of the timeout list is saved as 15 minutes, as the first test checks.
        window.FindControl<ComboBox>("TimeoutBox")!.SelectedIndex = 2;
        Click(window.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Save PIN"));
        var error = window.FindControl<TextBlock>("ErrorText")!;
        return error.IsVisible ? error.Text : null;
    }

    [AvaloniaFact]
    public void Pin_setup_enforces_its_rules_then_saves_hash_and_timeout()
    {
        var config = NewConfig();
        // The rules are refused one by one: length 4 to 6, digits only, then a matching
        // confirmation. None of these attempts saves a PIN.
        Assert.Equal("PIN must be 4-6 digits.", SavePin(config, "", "123", "123"));
        Assert.Equal("PIN must contain only digits.", SavePin(config, "", "12a4", "12a4"));
        Assert.Equal("PINs do not match.", SavePin(config, "", "1234", "1235"));
        Assert.False(config.HasPin);

        Assert.Null(SavePin(config, "", "1234", "1234"));
        var saved = AppConfig.Load();
        Assert.Equal(PinLockWindow.HashPin("1234"), saved.PinHash);
        Assert.Equal(15, saved.PinLockTimeoutMinutes);

        // Once a PIN is set, the current PIN box must hold it. A wrong one is refused; the right
        // one lets the new hash replace the old.
        Assert.Equal("Current PIN is incorrect.", SavePin(config, "9999", "5678", "5678"));
        Assert.Null(SavePin(config, "1234", "5678", "5678"));
        Assert.Equal(PinLockWindow.HashPin("5678"), AppConfig.Load().PinHash);
    }

    [AvaloniaFact]
    public void Right_pin_unlocks_and_a_wrong_one_says_so()
    {
        var config = NewConfig();
        config.PinHash = PinLockWindow.HashPin("2468");
        var window = new PinLockWindow(config, new LansaZaApiClient(config));
        window.Show();
        var pinBox = window.FindControl<TextBox>("PinBox")!;
        var unlock = window.FindControl<Button>("UnlockButton")!;

        pinBox.Text = "1111";
        Click(unlock);
        Assert.Equal("Incorrect PIN", window.FindControl<TextBlock>("ErrorText")!.Text);
        Assert.False(window.Unlocked);

        pinBox.Text = "2468";
        Click(unlock);
        Assert.True(window.Unlocked);
    }

    [AvaloniaFact]
    public async Task Forgot_pin_verifies_the_servers_code_and_removes_the_pin()
    {
        var config = await LoggedInConfig();
        config.PinHash = PinLockWindow.HashPin("2468");
        var window = new PinLockWindow(config, new LansaZaApiClient(config));
        window.Show();

        var console = new StringWriter();
        var original = Console.Out;
        // Output is captured only while the code is requested, and it is restored in finally so a
        // timeout cannot leave later tests writing into this buffer.
        Console.SetOut(console);
        try
        {
            Click(window.FindControl<Button>("ForgotButton")!);
            await WaitUntil(() => window.FindControl<Control>("ResetPanel")!.IsVisible, "reset panel");
        }
        finally
        {
            Console.SetOut(original);
        }
        // The code is the last word in the captured text that is exactly six digits.
        var code = console.ToString().Split(' ', '\n').Last(w => w.Trim().Length == 6 && w.Trim().All(char.IsDigit)).Trim();

        var codeBox = window.FindControl<TextBox>("ResetCodeBox")!;
        var resetError = window.FindControl<TextBlock>("ResetErrorText")!;
        // Any six digits other than the real code will do: 000000, or 000001 if 000000 is the
        // code.
        codeBox.Text = code == "000000" ? "000001" : "000000";
        Click(window.FindControl<Button>("VerifyButton")!);
        await WaitUntil(() => resetError.IsVisible, "wrong code error");
        Assert.Equal("Invalid or expired code", resetError.Text);

        codeBox.Text = code;
        Click(window.FindControl<Button>("VerifyButton")!);
        await WaitUntil(() => window.Unlocked, "unlock by code");
        // A correct code unlocks the window and also removes the PIN from the saved config.
        Assert.False(AppConfig.Load().HasPin);
    }
}
