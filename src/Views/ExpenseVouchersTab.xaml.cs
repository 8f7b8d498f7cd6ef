/*
 * Hosts the expense vouchers view and creates its own view model when none is set. Callers can
 * push an automatic-number filter into whatever view model is attached. The filter is applied by
 * reflection: it tries a few method names first, then a writable string property.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class ExpenseVouchersTab : UserControl
    {
        public ExpenseVouchersTab()
        {
            InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(this)) return;

            // A data context that is already set is kept; only an empty one gets a new view model.
            if (DataContext == null)
            {
                DataContext = new ExpenseVouchersTabViewModel();
            }
        }

        public void ApplyAutoKeyFilter(string autoKey)
        {
            // Blank input returns early and leaves the current filter unchanged.
            if (string.IsNullOrWhiteSpace(autoKey)) return;

            try
            {
                var vm = DataContext;
                if (vm == null) return;

                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var argTypes = new[] { typeof(string) };

                // جرّب أسماء شائعة بدون ما نعتمد عليها بالبناء:
                var m1 = vm.GetType().GetMethod("ApplyAutoKeyFilter", flags, null, argTypes, null);
                // The first matching method wins and later names are not tried; the key is
                // trimmed, so " 1024 " is passed as "1024".
                if (m1 != null) { m1.Invoke(vm, new object[] { autoKey.Trim() }); return; }

                var m2 = vm.GetType().GetMethod("SetAutoKeyFilter", flags, null, argTypes, null);
                if (m2 != null) { m2.Invoke(vm, new object[] { autoKey.Trim() }); return; }

                var m3 = vm.GetType().GetMethod("ApplyInternalNotesFilter", flags, null, argTypes, null);
                if (m3 != null) { m3.Invoke(vm, new object[] { autoKey.Trim() }); return; }

                // بديل: إذا يوجد خاصية فلترة نضع فيها القيمة
                var p = vm.GetType().GetProperty("AutoKey", flags)
                     ?? vm.GetType().GetProperty("AutoKeyFilter", flags)
                     ?? vm.GetType().GetProperty("InternalNotesQuery", flags)
                     ?? vm.GetType().GetProperty("InternalNotesFilter", flags)
                     ?? vm.GetType().GetProperty("Query", flags);

                // This fallback runs only when no method matched. The first property name found
                // ends the search, so if it is read-only or not a string, nothing is set.
                if (p != null && p.CanWrite && p.PropertyType == typeof(string))
                    p.SetValue(vm, autoKey.Trim());
            }
            catch
            {
                // نخليها صامتة بدل ما تسقط البرنامج
            }
        }
    }
}
