/*
 * Holds the Employee entity: one office employee with contact details, job title, hire date and
 * the monthly salary package (base salary plus allowances) that payroll runs copy into their lines.
 */
namespace IxreNor.Entities;

/// <summary>
/// An office employee and the salary package used by payroll.
/// </summary>
public class Employee
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }


    /// <summary>Full name; required and unique.</summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>Phone number; required and unique.</summary>
    public string Phone { get; set; } = string.Empty;

    /// <summary>Email address; required, may repeat.</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Job title.</summary>
    public string JobTitle { get; set; } = string.Empty;



    /// <summary>Monthly base salary.</summary>
    public decimal BaseSalary { get; set; }

    /// <summary>Monthly housing allowance.</summary>
    public decimal HousingAllowance { get; set; }

    /// <summary>Monthly transportation allowance.</summary>
    public decimal TransportationAllowance { get; set; }

    /// <summary>Other monthly allowances.</summary>
    public decimal OtherAllowances { get; set; }

    /// <summary>Hire date (stored as a date without time).</summary>
    public DateTime HireDate { get; set; }

    /// <summary>Whether the employee is active; defaults to true.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Free-text notes.</summary>
    public string? Notes { get; set; }

}
