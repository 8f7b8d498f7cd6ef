/*
 * The shell's forced password change through ChangePasswordDialogViewModel as the change-
 * password dialog drives it: a confirmation that differs from the new password is refused before
 * the service is called (the old password still works and the dialog stays open); a matching one
 * changes the password, clears the must-change flag and closes the dialog with true. The dialog
 * opened with only a username finds the account by name.
 */
using IxreNor.Infrastructure;
using IxreNor.Services;
using IxreNor.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

public class ShellUiTests
{
    private static async Task<int> CreateMustChangeUserAsync(string username)
    {
        var res = await new UsersService().CreateAsync(new UserCreateRequest
        {
            Username = username, FullName = "مستخدم " + username, Phone = "0511112222",
            Email = username + "@office.sa", Password = "Start1", MustChangePassword = true
        });
        Assert.True(res.Succeeded, res.Message);
        return res.Id;
    }

    private static async Task<(bool mustChange, bool verifies)> ReadAsync(int id, string password)
    {
        using var db = TestDatabase.Open();
        var u = await db.Users.IgnoreQueryFilters().SingleAsync(x => x.Id == id);
        return (u.MustChangePassword, PasswordHasher.VerifyPassword(password, u.Salt, u.PasswordHash));
    }

    [Fact]
    public async Task ChangePasswordDialog_RefusesAMismatchedConfirmation_ThenChangesAndCloses()
    {
        await TestDatabase.CreateAsync();
        var id = await CreateMustChangeUserAsync("huda");
        bool? closedWith = null;
        var vm = new ChangePasswordDialogViewModel(id, "huda", ok => closedWith = ok)
        {
            NewPassword = "Fresh123",
            ConfirmPassword = "Fresh124"
        };

        Assert.False(await vm.SubmitAsync());
        Assert.Equal("كلمتا المرور غير متطابقتين.", vm.ErrorMessage);
        Assert.Null(closedWith);
        Assert.Equal((true, true), await ReadAsync(id, "Start1"));

        vm.ConfirmPassword = "Fresh123";
        Assert.True(await vm.SubmitAsync());
        Assert.Equal(string.Empty, vm.ErrorMessage);
        Assert.True(closedWith);
        Assert.Equal((false, true), await ReadAsync(id, "Fresh123"));
    }

    [Fact]
    public async Task ChangePasswordDialog_OpenedByUsernameOnly_FindsTheAccount_AndKeepsThePolicy()
    {
        await TestDatabase.CreateAsync();
        var id = await CreateMustChangeUserAsync("sami");
        bool? closedWith = null;
        var vm = new ChangePasswordDialogViewModel(0, "sami", ok => closedWith = ok)
        {
            NewPassword = "ab c1",
            ConfirmPassword = "ab c1"
        };

        Assert.False(await vm.SubmitAsync());
        Assert.Equal("كلمة المرور يجب أن لا تحتوي على مسافات.", vm.ErrorMessage);
        Assert.Null(closedWith);

        vm.NewPassword = vm.ConfirmPassword = "Sami2024";
        Assert.True(await vm.SubmitAsync());
        Assert.True(closedWith);
        Assert.Equal((false, true), await ReadAsync(id, "Sami2024"));
    }
}
