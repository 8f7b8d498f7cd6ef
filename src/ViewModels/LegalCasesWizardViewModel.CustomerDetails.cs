/*
 * Loads one customer's personal details and up to three co-lawyer names from the database into the
 * wizard's properties. It then raises change notifications so the bound form fields refresh.
 */
using System.ComponentModel;
using System.Linq;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns without changing anything or raising notifications when no customer has this id.
        /// </summary>
        public async System.Threading.Tasks.Task LoadCustomerInfoAsync(int customerId)
        {
            using var db = new AppDbContext();
            var customer = await db.Customers.FindAsync(customerId);
            if (customer == null)
                return;

            // العميل الأصلي
            CustomerName = customer.FullName;
            Nationality = customer.Nationality;
            IdNumber = customer.IdNumber;
            Job = customer.Job;

            // جلب جميع Co-Lawyers الخاصين بهذا العميل (قد يكونون أكثر من واحد)
            var coLawyers = await db.CustomerCoLawyers
                .Where(cl => cl.CustomerId == customer.CustomerId)
                .OrderBy(cl => cl.CoLawyerId)
                .ToListAsync();

            // With no co-lawyer rows, the three Friend names keep whatever values they already
            // had.
            if (coLawyers != null && coLawyers.Count > 0)
            {
                // نحصل على الأسماء المميزة (DISTINCT)
                var uniqueNames = coLawyers
                    .Select(cl => cl.CoLawyerName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList();

                // Names keep their CoLawyerId order, and Distinct keeps each name's first
                // occurrence. For example, A, B, A, C, D fill Friend1=A, Friend2=B and Friend3=C,
                // and D is dropped.
                int index = 0;
                foreach (var name in uniqueNames)
                {
                    if (index == 0)
                        Friend1Name = name;
                    else if (index == 1)
                        Friend2Name = name;
                    else if (index == 2)
                        Friend3Name = name;
                    else
                        break;

                    index++;
                }
            }

            // All seven properties are announced together only after every assignment above has
            // finished.
            OnPropertyChanged(nameof(CustomerName));
            OnPropertyChanged(nameof(Nationality));
            OnPropertyChanged(nameof(IdNumber));
            OnPropertyChanged(nameof(Job));
            OnPropertyChanged(nameof(Friend1Name));
            OnPropertyChanged(nameof(Friend2Name));
            OnPropertyChanged(nameof(Friend3Name));
        }
    }
}
