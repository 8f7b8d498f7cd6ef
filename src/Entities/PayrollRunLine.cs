/*
 * Holds the PayrollRunLine entity: one employee's earnings, deductions and net pay inside a
 * payroll run. Totals and net pay are stored as written by the code that fills the line.
 */
namespace IxreNor.Entities;

/// <summary>
/// One employee's line in a payroll run.
/// </summary>
public class PayrollRunLine
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Owning payroll run.</summary>
    public int PayrollRunId { get; set; }

    /// <summary>Navigation to the owning payroll run.</summary>
    public PayrollRun? PayrollRun { get; set; }

    /// <summary>Employee this line pays.</summary>
    public int EmployeeId { get; set; }

    /// <summary>Navigation to the employee.</summary>
    public Employee? Employee { get; set; }

    /// <summary>Base salary for the period.</summary>
    public decimal BaseSalary { get; set; }

    /// <summary>Housing allowance for the period.</summary>
    public decimal HousingAllowance { get; set; }

    /// <summary>Transportation allowance for the period.</summary>
    public decimal TransportationAllowance { get; set; }

    /// <summary>Other allowances for the period.</summary>
    public decimal OtherAllowances { get; set; }

    /// <summary>Overtime amount.</summary>
    public decimal OvertimeAmount { get; set; }

    /// <summary>Commissions.</summary>
    public decimal Commissions { get; set; }

    /// <summary>Rewards.</summary>
    public decimal Rewards { get; set; }

    /// <summary>Total earnings as stored.</summary>
    public decimal TotalEarnings { get; set; }

    /// <summary>Social security deduction.</summary>
    public decimal SocialSecurityDeduction { get; set; }

    /// <summary>Absence deduction.</summary>
    public decimal AbsenceDeduction { get; set; }

    /// <summary>Penalties deduction.</summary>
    public decimal PenaltiesDeduction { get; set; }

    /// <summary>Advances deduction.</summary>
    public decimal AdvancesDeduction { get; set; }

    /// <summary>Custody settlement deduction.</summary>
    public decimal CustodySettlementDeduction { get; set; }

    /// <summary>Total deductions as stored.</summary>
    public decimal TotalDeductions { get; set; }

    /// <summary>Net pay (earnings minus deductions) as stored.</summary>
    public decimal NetPay { get; set; }

    /// <summary>Optional notes.</summary>
    public string? Notes { get; set; }
}
