/*
 * Employees through the add/edit employee form's view model, AddEmployeeWindowViewModel,
 * as the window uses it: the Save command's validation (required fields, the Saudi mobile rule,
 * the pay fields typed as text) and loading a stored employee for editing from a bootstrapped
 * local-client database, and who the list offers editing to. Saving shows message boxes, so the
 * write itself is followed through the code; the list's search and CSV export open WPF dialogs and
 * are not run here.
 */
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.ViewModels;
using Xunit;

namespace IxreNor.Tests;

public class EmployeesAffairsUiTests
{
    [Fact]
    public void EmployeeForm_SaveNeedsRequiredFieldsSaudiMobileAndValidPay()
    {
        var vm = new AddEmployeeWindowViewModel();
        Assert.False(vm.SaveCommand.CanExecute(null));

        vm.FullName = "نورة";
        vm.JobTitle = "محاسبة";
        vm.Email = "noura@x.sa";
        // International and spaced forms are stored as the local 05 form.
        vm.Phone = "+966 50 123 4567";
        Assert.Equal("0501234567", vm.Phone);
        Assert.True(vm.SaveCommand.CanExecute(null));

        vm.Phone = "050123456";
        Assert.False(vm.SaveCommand.CanExecute(null));
        vm.Phone = "0601234567";
        Assert.False(vm.SaveCommand.CanExecute(null));
        vm.Phone = "501234567";
        Assert.Equal("0501234567", vm.Phone);
        Assert.True(vm.SaveCommand.CanExecute(null));
        // Arabic-Indic digits are stored as ASCII ones.
        vm.Phone = "٠٥٠١٢٣٤٥٦٧";
        Assert.Equal("0501234567", vm.Phone);

        // Pay typed as text: Arabic-Indic digits and grouped numbers parse; the package sums them.
        vm.BaseSalaryText = "٢٥٠٠";
        vm.HousingAllowanceText = "1,250.50";
        Assert.Equal(2500m, vm.BaseSalary);
        Assert.Equal(3750.50m, vm.TotalPackage);

        // A negative or non-numeric amount blocks saving and shows the message until corrected.
        vm.TransportationAllowanceText = "-5";
        Assert.False(vm.SaveCommand.CanExecute(null));
        Assert.NotEqual(string.Empty, vm.CompensationValidationMessage);
        vm.TransportationAllowanceText = "12a";
        Assert.False(vm.SaveCommand.CanExecute(null));
        vm.TransportationAllowanceText = "";
        Assert.True(vm.SaveCommand.CanExecute(null));
        Assert.Equal(string.Empty, vm.CompensationValidationMessage);
        Assert.Equal(3750.50m, vm.TotalPackage);

        vm.FullName = " ";
        Assert.False(vm.SaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task EmployeeForm_LoadForEditFillsTheFormFromTheStoredEmployee_ViewModeCannotSave()
    {
        await TestDatabase.CreateAsync();
        var stored = new Employee
        {
            FullName = "سالم", Phone = "0559876543", Email = "salem@x.sa", JobTitle = "مستشار",
            BaseSalary = 8000m, HousingAllowance = 1333.33m, TransportationAllowance = 500m, OtherAllowances = 0m,
            HireDate = new DateTime(2024, 2, 15), IsActive = false, Notes = "دوام جزئي"
        };
        using (var db = TestDatabase.Open())
        {
            db.Employees.Add(stored);
            await db.SaveChangesAsync();
        }

        var vm = new AddEmployeeWindowViewModel();
        vm.LoadForEdit(stored.Id);

        Assert.Equal(stored.Id, vm.EmployeeId);
        Assert.Equal(("سالم", "0559876543", "salem@x.sa", "مستشار", "دوام جزئي"),
            (vm.FullName, vm.Phone, vm.Email, vm.JobTitle, vm.Notes));
        Assert.Equal(("8000", "1333.33", "500", ""),
            (vm.BaseSalaryText, vm.HousingAllowanceText, vm.TransportationAllowanceText, vm.OtherAllowancesText));
        Assert.Equal(9833.33m, vm.TotalPackage);
        Assert.Equal(new DateTime(2024, 2, 15), vm.HireDate);
        Assert.False(vm.IsActive);
        Assert.True(vm.SaveCommand.CanExecute(null));

        // The list's "view" opens the same form read-only: nothing can be saved.
        vm.IsReadOnly = true;
        vm.IsViewOnly = true;
        Assert.False(vm.SaveCommand.CanExecute(null));

        // The list offers edit to a holder of the add right, not to a user who may only view.
        AuthContext.SetCurrent(new AuthContext(7, "viewer", "viewer", true, false, false, permissions: new[] { "Employees.View" }));
        var list = new EmployeesTabViewModel { SelectedItem = stored };
        Assert.True(list.CanViewSelected);
        Assert.False(list.CanEditSelected);
        AuthContext.SetCurrent(new AuthContext(7, "hr", "hr", true, false, false, permissions: new[] { "Employees.View", "Employees.Add" }));
        Assert.True(list.EditSelectedCommand.CanExecute(null));

        // An id that is not stored leaves a new form untouched.
        var fresh = new AddEmployeeWindowViewModel();
        fresh.LoadForEdit(stored.Id + 1000);
        Assert.Equal((0, string.Empty), (fresh.EmployeeId, fresh.FullName));
    }
}
