/*
 * Dashboard row actions for payments and the code that sends the user to a case in the legal
 * transactions tab. The payment handlers read the clicked row's data context by property name
 * through reflection. They then either build a WhatsApp reminder text, or collect the customer's
 * recipients and the office's identity attachments into the email dialog. To open a case, the code
 * schedules work on the main window's dispatcher. It finds the tabs and selects the legal tab,
 * finds the LegalTransactionsTab view inside it and calls an open method on it. If any step is not
 * ready yet, the whole sequence is scheduled again, up to a fixed limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Models;
using IxreNor.ViewModels;
using IxreNor.Views.Dialogs;

namespace IxreNor.Views
{
	public partial class DashboardTab : UserControl, global::System.Windows.Markup.IComponentConnector, global::System.Windows.Markup.IStyleConnector
	{
		/// <summary>
		/// Returns at once for a null window or a non-positive case id. Otherwise it queues the
		/// lookup on the dispatcher, so it runs after the current layout pass and not inside the
		/// caller. The first attempt (0) runs at Loaded priority and every retry at ContextIdle.
		/// This gives lazily built tab content time to appear between tries.
		/// </summary>
		private static void ScheduleOpenCaseInLegalTransactionsTab(MainWindow main, int caseId, int? sessionId, int attempt)
		{
			try
			{
				if (main == null || caseId <= 0)
				{
					return;
				}
				main.Dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						TabControl tabs = main.FindName("MainTabs") as TabControl;
						if (tabs == null)
						{
							// Every failure path in this callback, including the catch below, goes
							// through the retry helper with a limit of 8, so attempts 0 through 8
							// give at most nine tries.
							RetryOpenCaseInLegalTransactionsTab(main, caseId, sessionId, attempt, 8);
							return;
						}
						// Prefers the named tab item and only scans the tab control when no
						// element with that name exists.
						TabItem legalTabItem = main.FindName("LegalTransactionsTabItem") as TabItem ?? FindLegalTransactionsTabItem(tabs);
						if (legalTabItem == null)
						{
							RetryOpenCaseInLegalTransactionsTab(main, caseId, sessionId, attempt, 8);
							return;
						}
						// The tab is selected before the view is looked up, because its content
						// may only be created or realized once it becomes the selected tab.
						tabs.SelectedItem = legalTabItem;
						try
						{
							// Called by reflection as a non-public instance method. The
							// null-conditional skips the call when the window has no such method,
							// and any exception is ignored so the lookup still goes ahead.
							main.GetType().GetMethod("EnsureLegalTransactionsTabCreated", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(main, null);
						}
						catch
						{
						}
						try
						{
							// Forces a layout pass so the newly selected tab's visual tree exists
							// before the child search in TryResolveLegalTransactionsView.
							tabs.UpdateLayout();
							main.UpdateLayout();
						}
						catch
						{
						}
						LegalTransactionsTab legalView;
						TabItem targetTab;
						if (!TryResolveLegalTransactionsView(main, tabs, out legalView, out targetTab) || legalView == null)
						{
							RetryOpenCaseInLegalTransactionsTab(main, caseId, sessionId, attempt, 8);
							return;
						}
						// The resolver may return a different tab than the one selected above, so
						// the selection is corrected to the tab that actually holds the view.
						if (targetTab != null)
						{
							tabs.SelectedItem = targetTab;
						}
						// A false result means no open method could be invoked, which is treated
						// like a view that is not ready yet and scheduled again.
						if (!InvokeLegalTransactionsOpenMethod(legalView, caseId, sessionId))
						{
							RetryOpenCaseInLegalTransactionsTab(main, caseId, sessionId, attempt, 8);
						}
					}
					catch (global::System.Exception)
					{
						RetryOpenCaseInLegalTransactionsTab(main, caseId, sessionId, attempt, 8);
					}
				}), attempt == 0 ? DispatcherPriority.Loaded : DispatcherPriority.ContextIdle, Array.Empty<object>());
			}
			catch (global::System.Exception)
			{
			}
		}

		/// <summary>
		/// Schedules the next attempt only while attempt is below maxAttempts. With a limit of 8, a
		/// failure on attempt 7 schedules attempt 8, and a failure on attempt 8 stops silently with
		/// no message to the user.
		/// </summary>
		private static void RetryOpenCaseInLegalTransactionsTab(MainWindow main, int caseId, int? sessionId, int attempt, int maxAttempts)
		{
			try
			{
				if (attempt >= maxAttempts)
				{
					return;
				}
				ScheduleOpenCaseInLegalTransactionsTab(main, caseId, sessionId, attempt + 1);
			}
			catch (global::System.Exception)
			{
			}
		}

		/// <summary>
		/// Returns true as soon as one way of opening the case runs without throwing.
		/// RequestOpenCase is tried first. If it throws, public methods are looked up by name and
		/// invoked in a fixed order of fallbacks.
		/// </summary>
		private static bool InvokeLegalTransactionsOpenMethod(LegalTransactionsTab legalView, int caseId, int? sessionId)
		{
			try
			{
				if (legalView == null || caseId <= 0)
				{
					return false;
				}
				try
				{
					legalView.RequestOpenCase(caseId, sessionId);
					return true;
				}
				catch (global::System.Exception)
				{
				}
				// Each fallback runs only when its method exists. An exception thrown inside an
				// invoked method arrives wrapped by reflection, is caught, and moves on to the
				// next name.
				Type type = legalView.GetType();
				// The session-specific method is tried only for a positive session id. Otherwise
				// only the case-level methods, which take the case id alone, are tried.
				if (sessionId.HasValue && sessionId.Value > 0)
				{
					try
					{
						System.Reflection.MethodInfo method = type.GetMethod("OpenCaseForSessionUpdateExternally", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
						if (method != null)
						{
							method.Invoke(legalView, new object[2] { caseId, sessionId.Value });
							return true;
						}
					}
					catch (global::System.Exception)
					{
					}
				}
				try
				{
					System.Reflection.MethodInfo method = type.GetMethod("OpenCaseExternally", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
					if (method != null)
					{
						method.Invoke(legalView, new object[1] { caseId });
						return true;
					}
				}
				catch (global::System.Exception)
				{
				}
				try
				{
					System.Reflection.MethodInfo method = type.GetMethod("OpenSelectedCaseExternally", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
					if (method != null)
					{
						method.Invoke(legalView, new object[1] { caseId });
						return true;
					}
				}
				catch (global::System.Exception)
				{
				}
				try
				{
					System.Reflection.MethodInfo method = type.GetMethod("OpenCaseById", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
					if (method != null)
					{
						method.Invoke(legalView, new object[1] { caseId });
						return true;
					}
				}
				catch (global::System.Exception)
				{
				}
				// No candidate method existed or all of them threw, so the caller will retry.
				return false;
			}
			catch (global::System.Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Succeeds only when both a view and a tab are found. It works in three passes: the named
		/// tab, a scan of all tabs, and then forcing the chosen tab to build its content. Both out
		/// values are reset on entry and again in the catch, so a false result never leaves a
		/// partial match.
		/// </summary>
		private static bool TryResolveLegalTransactionsView(MainWindow main, TabControl tabs, out LegalTransactionsTab legalView, out TabItem targetTab)
		{
			legalView = null;
			targetTab = null;
			try
			{
				try
				{
					// The named tab becomes the target even if its content is not the view yet.
					// This lets the forced-creation pass below work on it.
					TabItem namedTab = main.FindName("LegalTransactionsTabItem") as TabItem;
					if (namedTab != null)
					{
						targetTab = namedTab;
						LegalTransactionsTab directView = namedTab.Content as LegalTransactionsTab;
						if (directView != null)
						{
							legalView = directView;
							return true;
						}
						DependencyObject namedContent = namedTab.Content as DependencyObject;
						if (namedContent != null)
						{
							legalView = FindChild<LegalTransactionsTab>(namedContent);
							if (legalView != null)
							{
								return true;
							}
						}
					}
				}
				catch
				{
				}
				// A tab whose content is, or contains, the view replaces any earlier target and
				// ends the scan.
				foreach (object item in tabs.Items)
				{
					TabItem tabItem = item as TabItem;
					if (tabItem == null)
					{
						continue;
					}
					LegalTransactionsTab contentView = tabItem.Content as LegalTransactionsTab;
					if (contentView != null)
					{
						legalView = contentView;
						targetTab = tabItem;
						break;
					}
					DependencyObject content = tabItem.Content as DependencyObject;
					if (content != null)
					{
						LegalTransactionsTab childView = FindChild<LegalTransactionsTab>(content);
						if (childView != null)
						{
							legalView = childView;
							targetTab = tabItem;
							break;
						}
					}
					// Tabs with neither kind of content are matched by header text containing
					// either of two Arabic labels. This is only done while no target exists yet,
					// so the named tab or an earlier header match is never overwritten.
					string header = tabItem.Header?.ToString()?.Trim() ?? string.Empty;
					if (targetTab == null && (header.Contains("القضايا") || header.Contains("المعاملات القانونية")))
					{
						targetTab = tabItem;
					}
				}
				// A tab was chosen but holds no view yet. It is selected, the window's creation
				// method is invoked and layout is forced, then its content is checked again,
				// directly and through the child search.
				if (targetTab != null && legalView == null)
				{
					tabs.SelectedItem = targetTab;
					try
					{
						main.GetType().GetMethod("EnsureLegalTransactionsTabCreated", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(main, null);
					}
					catch
					{
					}
					try
					{
						tabs.UpdateLayout();
						main.UpdateLayout();
					}
					catch
					{
					}
					LegalTransactionsTab createdView = targetTab.Content as LegalTransactionsTab;
					if (createdView != null)
					{
						legalView = createdView;
					}
					else
					{
						DependencyObject targetContent = targetTab.Content as DependencyObject;
						if (targetContent != null)
						{
							legalView = FindChild<LegalTransactionsTab>(targetContent);
						}
					}
				}
				// Last pass for any tab in the control that now holds the view. If a target tab
				// was already chosen it is kept, and the view's own tab becomes the target only
				// when none was set.
				if (legalView == null)
				{
					foreach (object item in tabs.Items)
					{
						TabItem tabItem = item as TabItem;
						if (tabItem == null)
						{
							continue;
						}
						LegalTransactionsTab contentView = tabItem.Content as LegalTransactionsTab;
						if (contentView == null)
						{
							DependencyObject content = tabItem.Content as DependencyObject;
							if (content != null)
							{
								LegalTransactionsTab childView = FindChild<LegalTransactionsTab>(content);
								if (childView != null)
								{
									legalView = childView;
									if (targetTab != null)
									{
										break;
									}
									targetTab = tabItem;
									break;
								}
							}
							continue;
						}
						legalView = contentView;
						if (targetTab != null)
						{
							break;
						}
						targetTab = tabItem;
						break;
					}
				}
				return legalView != null && targetTab != null;
			}
			catch (global::System.Exception)
			{
				legalView = null;
				targetTab = null;
				return false;
			}
		}

		/// <summary>
		/// Builds a context suffix from the clicked payment row and hands it to the shared email
		/// flow. The customer id must be positive. The finally block closes the parent toggle
		/// button on every path, including the early returns and errors.
		/// </summary>
		private async void PaymentSendEmail_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				object row = (sender as FrameworkElement)?.DataContext;
				if (row == null)
				{
					MessageBox.Show("تعذّر تحديد الدفعة من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}
				// Several spellings of the customer key are accepted, because the row type is only
				// known at runtime. 0 means no property matched or none could be read.
				int customerId = TryGetIntProperty(row, "CustomerId", "CustomerID", "Customer_Id", "Customer_IdFk");
				if (customerId <= 0)
				{
					MessageBox.Show("تعذّر تحديد العميل المرتبط بهذه الدفعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}
				string invoiceNumber = TryGetStringProperty(row, "InvoiceNumber");
				string dueDate = TryGetStringProperty(row, "DueDateString", "DueDate");
				string amount = TryGetStringProperty(row, "AmountText", "Amount");
				// Each present field adds one " - label value" segment in the order invoice, due
				// date, amount. For example, invoice 102 and amount 500 with no due date give two
				// segments, and the text starts with a separator.
				string contextInfo = string.Empty;
				if (!string.IsNullOrWhiteSpace(invoiceNumber))
				{
					contextInfo = contextInfo + " - فاتورة رقم " + invoiceNumber;
				}
				if (!string.IsNullOrWhiteSpace(dueDate))
				{
					contextInfo = contextInfo + " - استحقاق " + dueDate;
				}
				if (!string.IsNullOrWhiteSpace(amount))
				{
					contextInfo = contextInfo + " - مبلغ " + amount;
				}
				// The Arabic word for "payment" is passed as the label, and it appears in both the
				// subject and the body.
				await SendEmailForCustomerAsync(customerId, contextInfo, "الدفعة");
			}
			catch (global::System.Exception ex)
			{
				MessageBox.Show("حدث خطأ أثناء تجهيز بريد الدفعة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				CloseParentToggleButton(sender);
			}
		}

		/// <summary>
		/// Same row lookup as the email handler. It composes a plain-text reminder and passes it to
		/// OpenWhatsAppForCustomerAsync. The toggle button is closed in the finally block whatever
		/// the outcome.
		/// </summary>
		private async void PaymentSendWhatsApp_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				object row = (sender as FrameworkElement)?.DataContext;
				if (row == null)
				{
					MessageBox.Show("تعذّر تحديد الدفعة من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}
				string invoiceNumber = TryGetStringProperty(row, "InvoiceNumber");
				string dueDate = TryGetStringProperty(row, "DueDateString", "DueDate");
				string amount = TryGetStringProperty(row, "AmountText", "Amount");
				int customerId = TryGetIntProperty(row, "CustomerId", "CustomerID", "Customer_Id", "Customer_IdFk");
				if (customerId <= 0)
				{
					MessageBox.Show("تعذّر تحديد العميل المرتبط بهذه الدفعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}
				// The message is a greeting and a blank line, then the reminder sentence and one
				// line for each present field. It ends with a blank line and a closing line.
				// AppendLine uses the environment's newline.
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.AppendLine("السلام عليكم ورحمة الله وبركاته،");
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("نود تذكيركم بوجود دفعة مستحقّة لديكم لدينا.");
				if (!string.IsNullOrWhiteSpace(invoiceNumber))
				{
					stringBuilder.AppendLine($"رقم الفاتورة: {invoiceNumber}");
				}
				if (!string.IsNullOrWhiteSpace(dueDate))
				{
					stringBuilder.AppendLine($"تاريخ الاستحقاق: {dueDate}");
				}
				if (!string.IsNullOrWhiteSpace(amount))
				{
					stringBuilder.AppendLine($"المبلغ: {amount}");
				}
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("مع خالص التحية،");
				await OpenWhatsAppForCustomerAsync(customerId, stringBuilder.ToString());
			}
			catch (global::System.Exception ex)
			{
				MessageBox.Show("حدث خطأ أثناء فتح واتساب للدفعة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				CloseParentToggleButton(sender);
			}
		}

		/// <summary>
		/// Tries the names in order and returns the first value that is an int, a long (narrowed by
		/// a cast) or a string that parses as an int. A property of any other type, a null value or
		/// an unparsable string moves on to the next name. A null row throws inside the try and
		/// yields 0.
		/// </summary>
		private static int TryGetIntProperty(object rowObj, params string[] propertyNames)
		{
			try
			{
				Type type = rowObj.GetType();
				foreach (string name in propertyNames)
				{
					System.Reflection.PropertyInfo property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
					if (property == null)
					{
						continue;
					}
					object value = property.GetValue(rowObj);
					if (value is int)
					{
						return (int)value;
					}
					if (value is long)
					{
						return (int)(long)value;
					}
					string textValue = value as string;
					if (textValue != null && int.TryParse(textValue, out var parsed))
					{
						return parsed;
					}
				}
			}
			catch
			{
			}
			return 0;
		}

		/// <summary>
		/// Returns the first non-null value among the named properties. Strings come back as they
		/// are, and other types come back through ToString, for example a DateTime in the current
		/// culture. A null value moves on to the next name. A null row or no match gives null.
		/// </summary>
		private static string TryGetStringProperty(object rowObj, params string[] propertyNames)
		{
			try
			{
				Type type = rowObj.GetType();
				foreach (string name in propertyNames)
				{
					System.Reflection.PropertyInfo property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
					if (property == null)
					{
						continue;
					}
					object value = property.GetValue(rowObj);
					// A whitespace-only string fails the first test but is still non-null, so the
					// second branch returns it unchanged. The callers' IsNullOrWhiteSpace checks
					// are what drop it.
					string textValue = value as string;
					if (textValue != null && !string.IsNullOrWhiteSpace(textValue))
					{
						return textValue;
					}
					if (value != null)
					{
						return value.ToString();
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Accepts a bool or a string that bool.TryParse understands, such as "True". When nothing
		/// matches the result is false, which cannot be told apart from a real false.
		/// </summary>
		private static bool TryGetBoolProperty(object rowObj, params string[] propertyNames)
		{
			try
			{
				Type type = rowObj.GetType();
				foreach (string name in propertyNames)
				{
					System.Reflection.PropertyInfo property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
					if (property == null)
					{
						continue;
					}
					object value = property.GetValue(rowObj);
					if (value is bool)
					{
						return (bool)value;
					}
					string textValue = value as string;
					if (textValue != null && bool.TryParse(textValue, out var parsed))
					{
						return parsed;
					}
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Null values are skipped. A DateTime is returned as is and a string is parsed with
		/// TryParseDateTimeText. Any other type moves on to the next name, and no match gives null.
		/// </summary>
		private static DateTime? TryGetDateTimeProperty(object rowObj, params string[] propertyNames)
		{
			try
			{
				Type type = rowObj.GetType();
				foreach (string name in propertyNames)
				{
					System.Reflection.PropertyInfo property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
					if (property == null)
					{
						continue;
					}
					object value = property.GetValue(rowObj);
					if (value == null)
					{
						continue;
					}
					if (value is DateTime)
					{
						return (DateTime)value;
					}
					// The offset is dropped and the clock time is kept exactly as it was stored,
					// with no conversion to local time.
					if (value is DateTimeOffset)
					{
						return ((DateTimeOffset)value).DateTime;
					}
					string textValue = value as string;
					if (textValue != null && TryParseDateTimeText(textValue, out var parsed))
					{
						return parsed;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Tries the cultures in a fixed order and stops at the first success. Because ar-SA comes
		/// first, any text it accepts is read with that culture's calendar and day/month order, and
		/// en-US never sees it.
		/// </summary>
		private static bool TryParseDateTimeText(string text, out DateTime value)
		{
			value = default(DateTime);
			if (string.IsNullOrWhiteSpace(text))
			{
				return false;
			}
			CultureInfo[] cultures = new CultureInfo[3]
			{
				CultureInfo.GetCultureInfo("ar-SA"),
				CultureInfo.GetCultureInfo("en-US"),
				CultureInfo.InvariantCulture
			};
			foreach (CultureInfo provider in cultures)
			{
				if (DateTime.TryParse(text, provider, DateTimeStyles.AllowWhiteSpaces, out value))
				{
					return true;
				}
			}
			// A last attempt with the current culture and default styles, so text with surrounding
			// whitespace that every explicit culture rejected is not retried with AllowWhiteSpaces
			// here.
			return DateTime.TryParse(text, out value);
		}

		/// <summary>
		/// For each culture it tries a full date-time parse before a TimeSpan parse. Text such as
		/// "14:30" parses as today at 14:30, so its TimeOfDay of 14:30:00 is returned. Empty input
		/// or text that no culture accepts gives null.
		/// </summary>
		private static TimeSpan? ParseTimeText(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			CultureInfo[] cultures = new CultureInfo[3]
			{
				CultureInfo.GetCultureInfo("ar-SA"),
				CultureInfo.GetCultureInfo("en-US"),
				CultureInfo.InvariantCulture
			};
			foreach (CultureInfo provider in cultures)
			{
				if (DateTime.TryParse(text, provider, DateTimeStyles.AllowWhiteSpaces, out var dateTime))
				{
					return dateTime.TimeOfDay;
				}
				if (TimeSpan.TryParse(text, provider, out var timeSpan))
				{
					return timeSpan;
				}
			}
			return null;
		}

		private async Task SendEmailForCustomerAsync(int customerId, string contextInfo, string contextLabel)
		{
			try
			{
				using AppDbContext db = AppDbContextFactory.CreateDbContext();
				// The context is disposed only when the method ends, so it stays open while the
				// modal dialog is shown. Authorized persons are loaded eagerly, because the
				// recipient builder reads them after the query.
				Customer customer = await db.Customers.AsNoTracking().Include(c => c.AuthorizedPersons).FirstOrDefaultAsync(c => c.Id == customerId);
				if (customer == null)
				{
					MessageBox.Show("لم يتم العثور على بيانات العميل في قاعدة البيانات.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				List<EmailRecipientOption> recipients = new List<EmailRecipientOption>();
				// Name and Email are read by reflection, and a missing or non-string property just
				// becomes null.
				string customerName = customer.GetType().GetProperty("Name")?.GetValue(customer) as string;
				string customerEmail = customer.GetType().GetProperty("Email")?.GetValue(customer) as string;
				// A customer without an email is left out, but authorized persons can still be
				// added. The recipient list can end up empty, and the dialog is still shown.
				if (!string.IsNullOrWhiteSpace(customerEmail))
				{
					EmailRecipientOption item = new EmailRecipientOption
					{
						DisplayName = (string.IsNullOrWhiteSpace(customerName) ? "العميل" : customerName),
						Email = customerEmail,
						IsPrimary = true,
						IsSelected = true
					};
					TrySetRecipientTag(item, "Customer");
					recipients.Add(item);
				}
				AddAuthorizedRecipientsFromCustomer(customer, recipients);
				List<EmailAttachmentOption> attachments = new List<EmailAttachmentOption>();
				try
				{
					// Only the first settings row is used. Any failure while loading attachments
					// is swallowed, and the email goes on with whatever was added before the
					// failure.
					IdentitySettings settings = await db.IdentitySettings.AsNoTracking().FirstOrDefaultAsync();
					if (settings != null)
					{
						List<IdentityAttachment> identityAttachments = await db.IdentityAttachments.AsNoTracking().Where(a => a.IdentitySettingsId == settings.Id).ToListAsync();
						foreach (IdentityAttachment identityAttachment in identityAttachments)
						{
							Type type = identityAttachment.GetType();
							byte[] fileBytes = type.GetProperty("FileBytes")?.GetValue(identityAttachment) as byte[];
							if (fileBytes == null || fileBytes.Length == 0)
							{
								continue;
							}
							// An attachment counts as active unless it has a bool IsActive
							// property that holds false.
							bool isActive = true;
							System.Reflection.PropertyInfo activeProperty = type.GetProperty("IsActive");
							if (activeProperty != null && activeProperty.PropertyType == typeof(bool))
							{
								object activeValue = activeProperty.GetValue(identityAttachment);
								if (activeValue is bool)
								{
									isActive = (bool)activeValue;
								}
							}
							if (!isActive)
							{
								continue;
							}
							string category = type.GetProperty("Category")?.GetValue(identityAttachment) as string;
							string fileName = type.GetProperty("FileName")?.GetValue(identityAttachment) as string;
							string contentType = type.GetProperty("ContentType")?.GetValue(identityAttachment) as string;
							string notes = type.GetProperty("Notes")?.GetValue(identityAttachment) as string;
							// QR images and logos are left out, matched by case-insensitive
							// substrings in the category and, for logos, also in the file name.
							bool isQr = category != null && category.IndexOf("qr", StringComparison.OrdinalIgnoreCase) >= 0;
							bool isLogo = (category != null && (category.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("شعار", StringComparison.OrdinalIgnoreCase) >= 0)) || (fileName != null && fileName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0);
							if (isQr || isLogo)
							{
								continue;
							}
							// The display name comes from the first non-blank value among notes,
							// file name and category, and a fixed Arabic default is used when all
							// three are blank.
							string displayName = (!string.IsNullOrWhiteSpace(notes) ? notes : (!string.IsNullOrWhiteSpace(fileName) ? fileName : (!string.IsNullOrWhiteSpace(category) ? category : "مرفق")));
							string mimeType = (string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
							// With no file name, ".bin" is appended to the display name, for
							// example notes "ID" give "ID.bin".
							string attachmentFileName = (string.IsNullOrWhiteSpace(fileName) ? (displayName + ".bin") : fileName);
							attachments.Add(new EmailAttachmentOption
							{
								DisplayName = displayName,
								Category = (string.IsNullOrWhiteSpace(category) ? "Identity" : category),
								FileName = attachmentFileName,
								MimeType = mimeType,
								FileBytes = fileBytes,
								IsSelected = true
							});
						}
					}
				}
				catch
				{
				}
				// Uses the customer's name when there is one and the numeric id otherwise. A
				// non-empty contextInfo adds a space before its own leading " - ", so id 42 with
				// an amount segment gives a double space before the dash.
				string subject = (string.IsNullOrWhiteSpace(customerName) ? $"مراسلة بخصوص {contextLabel} للعميل رقم {customerId}" : ("مراسلة بخصوص " + contextLabel + " للعميل " + customerName)) + (string.IsNullOrWhiteSpace(contextInfo) ? string.Empty : (" " + contextInfo));
				string body = "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine + "يرجى الاطلاع على التفاصيل الخاصة بـ " + contextLabel + "." + Environment.NewLine + Environment.NewLine + "مع خالص التحية،";
				EmailSendDialogViewModel viewModel = new EmailSendDialogViewModel(recipients, attachments, subject, body);
				Window ownerWindow = Window.GetWindow(this);
				EmailSendDialog emailSendDialog = new EmailSendDialog(viewModel);
				emailSendDialog.Owner = ownerWindow;
				bool? dialogResult = emailSendDialog.ShowDialog();
				// Only a confirmed dialog with a non-null Result reaches OpenEmailInOutlook.
				// Cancelling, or closing the dialog without a result, does nothing further.
				if (dialogResult.GetValueOrDefault() && viewModel.Result != null)
				{
					OpenEmailInOutlook(viewModel.Result);
				}
			}
			catch (global::System.Exception ex)
			{
				MessageBox.Show("حدث خطأ أثناء تجهيز نافذة البريد: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Sets Tag only when the option type has a public writable Tag property. A type mismatch
		/// or any other failure is ignored, so tagging never stops a recipient from being added.
		/// </summary>
		private void TrySetRecipientTag(EmailRecipientOption option, string tagValue)
		{
			try
			{
				System.Reflection.PropertyInfo property = option.GetType().GetProperty("Tag", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
				if (property != null && property.CanWrite)
				{
					property.SetValue(option, tagValue);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Appends one selected, non-primary recipient for each authorized person with an email. An
		/// exception stops the loop, but the recipients already added stay in the list.
		/// </summary>
		private void AddAuthorizedRecipientsFromCustomer(object customer, List<EmailRecipientOption> recipients)
		{
			try
			{
				Type type = customer.GetType();
				IEnumerable<string> source = new string[4] { "AuthorizedPersons", "AuthorizedDelegates", "AuthorizedContacts", "AuthorizedRepresentatives" };
				Func<string, System.Reflection.PropertyInfo> selector = (string name) => type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
				Func<System.Reflection.PropertyInfo, bool> predicate = (System.Reflection.PropertyInfo p) => p != null;
				// Picks the first of the four collection names that exists on the customer type.
				// If that property's value is null or not enumerable, the method returns without
				// trying the other names.
				System.Reflection.PropertyInfo propertyInfo = global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Select(source, selector), predicate));
				if (propertyInfo == null)
				{
					return;
				}
				IEnumerable enumerable = propertyInfo.GetValue(customer) as IEnumerable;
				if (enumerable == null)
				{
					return;
				}
				foreach (object person in enumerable)
				{
					if (person == null)
					{
						continue;
					}
					Type personType = person.GetType();
					// The first property that exists wins, so a person with a non-string Email
					// property is skipped even when EmailAddress holds a value.
					System.Reflection.PropertyInfo emailProperty = personType.GetProperty("Email") ?? personType.GetProperty("EmailAddress");
					string email = emailProperty?.GetValue(person) as string;
					if (string.IsNullOrWhiteSpace(email))
					{
						continue;
					}
					// Falls back to the next name property only when one is missing, not when it
					// is null. A present FullName that is null gives the default Arabic label for
					// an authorized person.
					System.Reflection.PropertyInfo nameProperty = personType.GetProperty("FullName") ?? personType.GetProperty("NameAr") ?? personType.GetProperty("Name");
					string displayName = nameProperty?.GetValue(person) as string ?? "مفوض";
					string relation = personType.GetProperty("Relation")?.GetValue(person) as string;
					if (!string.IsNullOrWhiteSpace(relation))
					{
						displayName = displayName + " - (" + relation + ")";
					}
					EmailRecipientOption emailRecipientOption = new EmailRecipientOption();
					emailRecipientOption.DisplayName = displayName;
					emailRecipientOption.Email = email;
					emailRecipientOption.IsPrimary = false;
					emailRecipientOption.IsSelected = true;
					EmailRecipientOption item = emailRecipientOption;
					TrySetRecipientTag(item, "AuthorizedPerson");
					// Emails are not de-duplicated, so an authorized person who shares the
					// customer's address appears twice.
					recipients.Add(item);
				}
			}
			catch
			{
			}
		}
	}
}
