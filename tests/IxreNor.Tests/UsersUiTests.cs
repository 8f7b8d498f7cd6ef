/*
 * The add-user form through AddUserDialogViewModel, as AddUserWindow uses it: field rules
 * that keep Save disabled, and the form's values handed to UsersService.CreateAsync through
 * ToUserInput. The form is left one rule short of valid on purpose: the moment it becomes valid
 * the view model re-queries its commands through WPF's CommandManager, which cannot load here.
 * The other view models of this area (users list, role dialog, permission matrix, role and team
 * assignment, identity) touch WPF in their constructors or busy setters and are followed in code.
 */
using IxreNor.Services;
using IxreNor.ViewModels;
using Xunit;

namespace IxreNor.Tests;

public class UsersUiTests
{
    [Fact]
    public void AddUserForm_BadFields_ShowTheirErrorsAndKeepSaveDisabled()
    {
        var vm = new AddUserDialogViewModel
        {
            Username = "1abc",
            Phone = "966512345678",
            Email = "a@b",
            Password = "ab cd",
            ConfirmPassword = "abcd"
        };

        Assert.False(vm.IsValid);
        Assert.False(vm.SaveCommand.CanExecute(null));
        Assert.NotEmpty(vm.UsernameError);
        Assert.NotEmpty(vm.PhoneError);
        Assert.NotEmpty(vm.EmailError);
        Assert.NotEmpty(vm.PasswordError);
        Assert.NotEmpty(vm.ConfirmPasswordError);
        Assert.Empty(vm.FullNameError);

        // Fixing a field clears its own error at once.
        vm.Phone = "0512345678";
        Assert.Empty(vm.PhoneError);
        Assert.False(vm.IsValid);
    }

    [Fact]
    public async Task AddUserForm_Values_ReachCreateAsyncNormalized()
    {
        await TestDatabase.CreateAsync();

        // Everything but the confirmation is filled in, so the form stays one rule short of valid.
        var vm = new AddUserDialogViewModel
        {
            Username = " salem.q ",
            FullName = " سالم القحطاني ",
            Phone = "0551234567",
            Email = " Salem.Q@Office.SA ",
            Password = "Pass1",
            MustChangePassword = true
        };
        Assert.Equal(new[] { nameof(vm.ConfirmPasswordError) },
            new[] { (nameof(vm.UsernameError), vm.UsernameError), (nameof(vm.FullNameError), vm.FullNameError),
                    (nameof(vm.PhoneError), vm.PhoneError), (nameof(vm.EmailError), vm.EmailError),
                    (nameof(vm.PasswordError), vm.PasswordError), (nameof(vm.ConfirmPasswordError), vm.ConfirmPasswordError) }
                .Where(e => e.Item2.Length > 0).Select(e => e.Item1));

        // AddUserWindow builds its request from ToUserInput the same way.
        var input = vm.ToUserInput();
        var users = new UsersService();
        var res = await users.CreateAsync(new UserCreateRequest
        {
            Username = input.Username,
            FullName = input.FullName,
            Phone = input.Phone,
            Email = input.Email,
            Password = input.Password,
            IsActive = input.IsActive,
            MustChangePassword = input.MustChangePassword,
            Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes
        });
        Assert.True(res.Succeeded, res.Message);

        var row = Assert.Single((await users.SearchAsync(new UserSearchFilter { Query = "salem" })).Items);
        Assert.Equal(("salem.q", "سالم القحطاني", "+966551234567", "salem.q@office.sa", true),
            (row.Username, row.FullName, row.Phone, row.Email, row.IsActive));

        // The same username again is refused by the service, whose message the window shows.
        var again = await users.CreateAsync(new UserCreateRequest
        {
            Username = input.Username, Phone = input.Phone, Email = "other@office.sa", Password = input.Password
        });
        Assert.False(again.Succeeded);
        Assert.False(string.IsNullOrWhiteSpace(again.Message));
    }
}
