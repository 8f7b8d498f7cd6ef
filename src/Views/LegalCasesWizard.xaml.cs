/*
 * Drives a WPF legal case wizard. It binds a LegalCasesWizardViewModel, preferring one exposed by
 * the host context further up the element tree, and feeds the host's edit requests into it.
 * TryInitOnce fills default providers, wraps the power-of-attorney provider with customer and
 * expiry filters, and wires events; flags keep each wiring single and are reset when the view
 * model is swapped. Case loads go through TryForceLoadCaseIntoVmAsync, which finds loaders by
 * name, and ids whose load fails stay pending and are retried after render passes. Host and view
 * model members are mostly reached by reflection, so an absent member turns that step into a
 * no-op. Edit permission and the Gregorian and Um al-Qura date dialogs are also handled here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.ViewModels;
using IxreNor.Entities;

namespace IxreNor.Views;

public partial class LegalCasesWizard : UserControl
{
    /// <summary>
    /// Guards TryInitOnce so its setup runs once per view model. It is cleared whenever a different
    /// view model is attached and by OnCloseClicked, so the next Loaded or DataContext change
    /// repeats the setup.
    /// </summary>
    private bool _didInitOnce;
    /// <summary>
    /// Re-entrancy guard. EnsureViewModel assigns DataContext, which raises DataContextChanged
    /// synchronously; while this is true, OnDataContextChanged returns at once instead of recursing
    /// back into EnsureViewModel.
    /// </summary>
    private bool _isEnsuringVm;

    /// <summary>
    /// The last view model seen. Comparing it by reference against DataContext is how a swap is
    /// detected, and a swap resets every wiring flag so handlers are reattached to the new
    /// instance.
    /// </summary>
    private LegalCasesWizardViewModel? _lastVm;

    private bool _didWireCalendarClicks;

    /// <summary>
    /// The host edit request (case id and edit flag) most recently pushed into the view model.
    /// TryApplyEditRequestFromHostAsync skips a request equal to this pair, so repeated Loaded or
    /// DataContext events do not reload the same case. Both fields are null until a request is
    /// applied and again after a view model swap.
    /// </summary>
    private int? _lastAppliedHostEditCaseId;
    private bool? _lastAppliedHostIsEditMode;
    /// <summary>
    /// Case id whose load has not yet succeeded. TryProcessPendingExternalEditRequestAsync retries
    /// it on load, on DataContext changes and after render passes, and the id is cleared once a
    /// load works or a new-case request arrives.
    /// </summary>
    private int? _pendingExternalEditCaseId;
    private bool _isPendingRetryScheduled;

    public LegalCasesWizard()
    {
        // EnsureViewModel runs before the handlers are attached, so assigning DataContext here
        // does not raise OnDataContextChanged. The control has no parent yet, so unless XAML gave
        // it a DataContext a fresh view model is created, and OnLoaded later swaps it for one the
        // host exposes, if any.
        InitializeComponent();
        EnsureViewModel();

        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Null whenever DataContext holds anything other than the wizard view model; every caller
    /// checks for that.
    /// </summary>
    public LegalCasesWizardViewModel? ViewModel => DataContext as LegalCasesWizardViewModel;

    /// <summary>
    /// Entry point for the host to push its current edit state now rather than waiting for Loaded.
    /// The task is discarded, and ApplyHostEditRequestNowAsync catches its own exceptions, so
    /// nothing reaches the caller.
    /// </summary>
    public void ApplyHostEditRequestNow()
    {
        try
        {
            _ = ApplyHostEditRequestNowAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Applies the host's edit properties first, then any pending event-driven case id, then
    /// rewires handlers. The rewiring comes last because a load can replace SessionsVm, and the
    /// attachment delegate and sessions listener must point at the current one.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyHostEditRequestNowAsync()
    {
        try
        {
            EnsureViewModel();
            await TryApplyEditRequestFromHostAsync();
            await TryProcessPendingExternalEditRequestAsync();
            TryWireVmRequestHandlersOnce();
            TryWireSessionsVmPropertyChangedOnce();
            TryBringSelectedSessionIntoViewDeferred();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loaded can arrive after the host's DataContext has propagated, which is the first point at
    /// which EnsureViewModel can find a host-supplied wizard view model. The pending case load is
    /// retried here because an attempt made before the control was in the tree may have failed.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        EnsureViewModel();
        TryInitOnce();
        TryWireHostOpenCaseEventOnce();
        TryWireVmPropertyChangedOnce();
        TryWireVmRequestHandlersOnce();
        _ = TryProcessPendingExternalEditRequestAsync();
        TryWireSessionsVmPropertyChangedOnce();
        TryBringSelectedSessionIntoViewDeferred();
    }

    /// <summary>
    /// Each unwire step has its own try, so a failure in one does not leave the others attached.
    /// _didInitOnce is not touched here.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            UnwireVmPropertyChanged();
        }
        catch
        {
        }

        try
        {
            UnwireVmRequestHandlers();
        }
        catch
        {
        }

        try
        {
            UnwireSessionsVmPropertyChanged();
        }
        catch
        {
        }

        try
        {
            UnwireHostOpenCaseEvent();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ignored while EnsureViewModel is assigning DataContext itself. For any other change, the
    /// wiring state tied to the previous view model is dropped, then the same setup as OnLoaded
    /// runs against the new one.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_isEnsuringVm)
            return;

        var current = ViewModel;
        if (!ReferenceEquals(_lastVm, current))
        {
            _lastVm = current;
            _didInitOnce = false;

            UnwireVmPropertyChanged();
            _didWireVmPropertyChanged = false;

            UnwireSessionsVmPropertyChanged();
            _didWireSessionsVmPropertyChanged = false;

            // Forgetting the original provider makes EnsureValidPowersProviderWrapped capture the
            // new view model's provider instead of wrapping the old wrapper again.
            _didWrapValidPowersProvider = false;
            _originalValidPowersProvider = null;

            _lastAppliedHostEditCaseId = null;
            _lastAppliedHostIsEditMode = null;

            UnwireHostOpenCaseEvent();
            _didWireHostOpenCaseEvent = false;
        }

        EnsureViewModel();
        TryInitOnce();
        _ = TryProcessPendingExternalEditRequestAsync();
        TryWireSessionsVmPropertyChangedOnce();
        TryBringSelectedSessionIntoViewDeferred();
    }

    private void TryInitOnce()
    {
        if (_didInitOnce)
            return;

        var vm = ViewModel;
        if (vm == null)
            return;

        // Set before the work, so a throw part-way through is not retried on every later event;
        // the flag clears only on a view model swap or on close.
        _didInitOnce = true;

        try
        {
            // Order matters. Defaults are filled first because the wrapper needs a non-null
            // ValidPowersProvider, and the wrap must come before RefreshValidPowers so the first
            // list is already filtered by customer and expiry.
            WireDefaultProvidersIfMissing(vm);
            EnsureValidPowersProviderWrapped(vm);

            try
            {
                vm.RefreshCities();
            }
            catch
            {
            }

            vm.RefreshValidPowers();
            // Called again after the host edit request, because TryApplyEditRequestFromHostAsync
            // runs synchronously up to its first await and may already have changed the case id,
            // the selected power or the list by the second call.
            TryEnsureSelectedPowerVisibleInList(vm);

            TryWireHostOpenCaseEventOnce();

            _ = TryApplyEditRequestFromHostAsync();
            TryEnsureSelectedPowerVisibleInList(vm);
            TryApplyEditPermissionsToVm();

            TryWireVmPropertyChangedOnce();
            TryWireVmRequestHandlersOnce();
            TryWireSessionsVmPropertyChangedOnce();

            TryWireCalendarClicksOnce();
            TryBringSelectedSessionIntoViewDeferred();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fills in only the providers that are still null, so providers set by the host before the
    /// control loads are kept.
    /// </summary>
    private static void WireDefaultProvidersIfMissing(LegalCasesWizardViewModel vm)
    {
        try
        {
            if (vm.DbProvider == null)
            {
                // Stores a factory, not a context: each invocation creates a fresh context from
                // AppDbContextFactory.
                vm.DbProvider = () => IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext();
            }

            if (vm.CurrentUserIdProvider == null)
            {
                // Yields null when nobody is signed in.
                vm.CurrentUserIdProvider = () => IxreNor.Services.AuthService.GetCurrentUser()?.UserId;
            }

            if (vm.CitiesProvider == null)
            {
                // Builds the filter IsActive == true over the city entity by reflection, because
                // its CLR type is only known at run time through FindCitiesEntityType. The steps
                // are: get the set by type, Cast it to a typed IQueryable, build x =>
                // EF.Property<bool>(x, "IsActive") == true, apply Queryable.Where and materialise
                // with Enumerable.ToList. Any missing piece or exception yields an empty list.
                vm.CitiesProvider = () =>
                {
                    try
                    {
                        using var db = IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext();

                        var cityType = FindCitiesEntityType(db);
                        if (cityType == null || cityType.ClrType == null)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        var setObj = InvokeDbSetByType(db, cityType.ClrType);
                        if (setObj is not System.Linq.IQueryable q0)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        var pIsActive = System.Linq.Expressions.Expression.Parameter(cityType.ClrType, "x");
                        // EF.Property lets the filter name a column without a compile-time type.
                        // It is found as the generic two-parameter overload and closed over bool,
                        // so an IsActive column that is absent or not bool makes the query throw,
                        // and the outer catch turns that into an empty list.
                        var efPropCall = System.Linq.Expressions.Expression.Call(
                            typeof(Microsoft.EntityFrameworkCore.EF)
                                .GetMethods(BindingFlags.Static | BindingFlags.Public)
                                .First(m =>
                                    m.Name == "Property" &&
                                    m.IsGenericMethodDefinition &&
                                    m.GetParameters().Length == 2)
                                .MakeGenericMethod(typeof(bool)),
                            pIsActive,
                            System.Linq.Expressions.Expression.Constant("IsActive"));

                        var pred = System.Linq.Expressions.Expression.Equal(efPropCall, System.Linq.Expressions.Expression.Constant(true));
                        var lambda = System.Linq.Expressions.Expression.Lambda(
                            typeof(Func<,>).MakeGenericType(cityType.ClrType, typeof(bool)),
                            pred,
                            pIsActive);

                        var whereMi = typeof(System.Linq.Queryable).GetMethods()
                            .FirstOrDefault(m => m.Name == "Where" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

                        if (whereMi == null)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        var castMi = typeof(System.Linq.Queryable).GetMethods()
                            .FirstOrDefault(m => m.Name == "Cast" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);

                        if (castMi == null)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        // Cast turns the non-generic IQueryable from the set into an IQueryable of
                        // the entity type, so the generic Where can accept it.
                        var qTyped0 = castMi.MakeGenericMethod(cityType.ClrType).Invoke(null, new object[] { q0 }) as System.Linq.IQueryable;
                        if (qTyped0 == null)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        var filtered = whereMi.MakeGenericMethod(cityType.ClrType).Invoke(null, new object[] { qTyped0, lambda }) as System.Linq.IQueryable;
                        if (filtered == null)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        var toListMi = typeof(System.Linq.Enumerable).GetMethods()
                            .FirstOrDefault(m => m.Name == "ToList" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);

                        if (toListMi == null)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        // ToList executes the query against the database; the rows are then read
                        // by reflection.
                        var listObj = toListMi.MakeGenericMethod(cityType.ClrType).Invoke(null, new object[] { filtered });
                        if (listObj is not System.Collections.IEnumerable en)
                            return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();

                        var list = new List<LegalCasesWizardViewModel.CityLookupItem>();
                        foreach (var row in en)
                        {
                            if (row == null) continue;
                            // A missing or null Id becomes 0. A long Id outside int range throws
                            // inside TryReadIntProp, which reports null, so that also becomes 0.
                            var id = TryReadIntProp(row, "Id") ?? 0;
                            var nameAr = TryReadStringProp(row, "NameAr");
                            var nameEn = TryReadStringProp(row, "NameEn");

                            // The display name falls back from NameAr to NameEn to a numbered
                            // label built from the id, so a row with both names blank still
                            // appears; for example, id 12 gives a label ending in #12.
                            var disp = !string.IsNullOrWhiteSpace(nameAr)
                                ? nameAr
                                : (!string.IsNullOrWhiteSpace(nameEn) ? nameEn : $"مدينة #{id}");

                            list.Add(new LegalCasesWizardViewModel.CityLookupItem
                            {
                                Id = id,
                                Name = disp
                            });
                        }

                        // Sorted by display name with the default comparer; a null name sorts as
                        // an empty string.
                        return list.OrderBy(x => x.Name ?? string.Empty).ToList();
                    }
                    catch
                    {
                        return Enumerable.Empty<LegalCasesWizardViewModel.CityLookupItem>();
                    }
                };
            }

            // The default returns no powers, so unless the host supplies a real source, the
            // wrapped filter always ends with an empty list.
            if (vm.ValidPowersProvider == null)
            {
                vm.ValidPowersProvider = () =>
                {
                    return Enumerable.Empty<LegalCasesWizardViewModel.PowerOfAttorneyPickItem>();
                };
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Chooses the wizard view model in this order: keep the current DataContext unless the host
    /// exposes a different wizard view model; otherwise take the host's; otherwise create one.
    /// Example: constructed standalone, a new instance is created, and once the control is loaded
    /// under a host whose DataContext has a LegalCasesWizardVm property, that instance replaces it.
    /// Every swap resets all per-view-model wiring state, so TryInitOnce and the Try...Once methods
    /// wire again.
    /// </summary>
    private void EnsureViewModel()
    {
        if (_isEnsuringVm)
            return;

        try
        {
            _isEnsuringVm = true;

            var existing = DataContext as LegalCasesWizardViewModel;
            if (existing != null)
            {
                try
                {
                    // FindHostDataContext skips contexts that are wizard view models, so it looks
                    // past this control's own DataContext to the first ancestor holding something
                    // else.
                    var hostDataContext = FindHostDataContext(this);
                    var candidate = TryExtractWizardVmFromHost(hostDataContext);
                    if (candidate != null && !ReferenceEquals(candidate, existing))
                    {
                        DataContext = candidate;
                        _lastVm = candidate;

                        _didInitOnce = false;

                        UnwireVmPropertyChanged();
                        _didWireVmPropertyChanged = false;

                        UnwireSessionsVmPropertyChanged();
                        _didWireSessionsVmPropertyChanged = false;

                        _didWrapValidPowersProvider = false;
                        _originalValidPowersProvider = null;

                        _lastAppliedHostEditCaseId = null;
                        _lastAppliedHostIsEditMode = null;

                        UnwireHostOpenCaseEvent();
                        _didWireHostOpenCaseEvent = false;

                        return;
                    }
                }
                catch
                {
                }

                // DataContext may have been set from outside without going through here; record it
                // and reset the wiring so the new instance gets initialised.
                if (!ReferenceEquals(_lastVm, existing))
                {
                    _lastVm = existing;

                    _didInitOnce = false;

                    UnwireVmPropertyChanged();
                    _didWireVmPropertyChanged = false;

                    UnwireSessionsVmPropertyChanged();
                    _didWireSessionsVmPropertyChanged = false;

                    _didWrapValidPowersProvider = false;
                    _originalValidPowersProvider = null;

                    _lastAppliedHostEditCaseId = null;
                    _lastAppliedHostIsEditMode = null;

                    UnwireHostOpenCaseEvent();
                    _didWireHostOpenCaseEvent = false;
                }

                return;
            }

            try
            {
                var hostDataContext = FindHostDataContext(this);
                var candidate = TryExtractWizardVmFromHost(hostDataContext);
                if (candidate != null)
                {
                    DataContext = candidate;
                    _lastVm = candidate;

                    _didInitOnce = false;

                    UnwireVmPropertyChanged();
                    _didWireVmPropertyChanged = false;

                    UnwireSessionsVmPropertyChanged();
                    _didWireSessionsVmPropertyChanged = false;

                    _didWrapValidPowersProvider = false;
                    _originalValidPowersProvider = null;

                    _lastAppliedHostEditCaseId = null;
                    _lastAppliedHostIsEditMode = null;

                    UnwireHostOpenCaseEvent();
                    _didWireHostOpenCaseEvent = false;

                    return;
                }
            }
            catch
            {
            }

            // No host-supplied instance exists, so one is created and bindings always have a
            // source. Its providers are filled in later by WireDefaultProvidersIfMissing.
            var created = new LegalCasesWizardViewModel();
            DataContext = created;
            _lastVm = created;

            _didInitOnce = false;

            UnwireVmPropertyChanged();
            _didWireVmPropertyChanged = false;

            UnwireSessionsVmPropertyChanged();
            _didWireSessionsVmPropertyChanged = false;

            _didWrapValidPowersProvider = false;
            _originalValidPowersProvider = null;

            _lastAppliedHostEditCaseId = null;
            _lastAppliedHostIsEditMode = null;

            UnwireHostOpenCaseEvent();
            _didWireHostOpenCaseEvent = false;
        }
        catch
        {
        }
        finally
        {
            // Cleared in finally, so a throw does not leave OnDataContextChanged ignoring every
            // later change.
            _isEnsuringVm = false;
        }
    }

    /// <summary>
    /// A host context that is itself the wizard view model is returned as is. Otherwise the first
    /// listed property, public or not, whose value is a wizard view model wins, and a property that
    /// throws on read is skipped.
    /// </summary>
    private static LegalCasesWizardViewModel? TryExtractWizardVmFromHost(object? hostObj)
    {
        try
        {
            if (hostObj == null)
                return null;

            if (hostObj is LegalCasesWizardViewModel direct)
                return direct;

            var names = new[]
            {
                "LegalCasesWizardVm",
                "LegalCasesWizardVM",
                "LegalCasesWizardViewModel",
                "CasesWizardVm",
                "CasesWizardVM",
                "CasesWizardViewModel",
                "WizardVm",
                "WizardVM",
                "WizardViewModel"
            };

            foreach (var n in names)
            {
                try
                {
                    var p = hostObj.GetType().GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p == null)
                        continue;

                    if (p.GetValue(hostObj) is LegalCasesWizardViewModel vmFromProp)
                        return vmFromProp;
                }
                catch
                {
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records of the current host event subscription, kept so UnwireHostOpenCaseEvent can remove
    /// exactly the delegate it added, even after the host has changed.
    /// </summary>
    private bool _didWireHostOpenCaseEvent;
    private object? _wiredHostVmObj;
    private EventInfo? _wiredHostEventInfo;
    private Delegate? _wiredHostDelegate;

    /// <summary>
    /// Subscribes to the host's OpenCaseForEditRequested event by reflection. The event's delegate
    /// type is not known here, so a delegate is first made for the handler taking just an int
    /// (matching Action&lt;int&gt;); if CreateDelegate rejects that signature, the handler taking a
    /// sender and an int is used (matching EventHandler&lt;int&gt; and similar). Running again
    /// against the same host does nothing, and a different host replaces the old subscription.
    /// </summary>
    private void TryWireHostOpenCaseEventOnce()
    {
        try
        {
            var hostObj = FindHostDataContext(this);
            if (hostObj == null)
                return;

            if (_didWireHostOpenCaseEvent && ReferenceEquals(_wiredHostVmObj, hostObj))
                return;

            var evt = hostObj.GetType().GetEvent("OpenCaseForEditRequested", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (evt == null)
                return;

            UnwireHostOpenCaseEvent();

            Delegate? handlerDelegate = null;

            try
            {
                handlerDelegate = Delegate.CreateDelegate(
                    evt.EventHandlerType!,
                    this,
                    GetType().GetMethod(nameof(HostOpenCaseForEditRequested_ActionInt), BindingFlags.Instance | BindingFlags.NonPublic)!
                );
            }
            catch
            {
                handlerDelegate = null;
            }

            if (handlerDelegate == null)
            {
                try
                {
                    handlerDelegate = Delegate.CreateDelegate(
                        evt.EventHandlerType!,
                        this,
                        GetType().GetMethod(nameof(HostOpenCaseForEditRequested_EventHandlerInt), BindingFlags.Instance | BindingFlags.NonPublic)!
                    );
                }
                catch
                {
                    handlerDelegate = null;
                }
            }

            if (handlerDelegate == null)
                return;

            try
            {
                // Removing before adding keeps a single subscription if this exact delegate was
                // already attached.
                evt.RemoveEventHandler(hostObj, handlerDelegate);
            }
            catch
            {
            }

            try
            {
                evt.AddEventHandler(hostObj, handlerDelegate);
            }
            catch
            {
            }

            _wiredHostVmObj = hostObj;
            _wiredHostEventInfo = evt;
            _wiredHostDelegate = handlerDelegate;

            _didWireHostOpenCaseEvent = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The fields are cleared in finally even when removal fails, so the next wire attempt starts
    /// fresh.
    /// </summary>
    private void UnwireHostOpenCaseEvent()
    {
        try
        {
            if (_wiredHostVmObj != null && _wiredHostEventInfo != null && _wiredHostDelegate != null)
            {
                try
                {
                    _wiredHostEventInfo.RemoveEventHandler(_wiredHostVmObj, _wiredHostDelegate);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        finally
        {
            _wiredHostVmObj = null;
            _wiredHostEventInfo = null;
            _wiredHostDelegate = null;
            _didWireHostOpenCaseEvent = false;
        }
    }

    private void HostOpenCaseForEditRequested_ActionInt(int caseId)
    {
        HostOpenCaseForEditRequested_Internal(caseId);
    }

    private void HostOpenCaseForEditRequested_EventHandlerInt(object? sender, int caseId)
    {
        HostOpenCaseForEditRequested_Internal(caseId);
    }

    /// <summary>
    /// Handles the host event. The id is stored both as pending and as the last applied request
    /// first, so a TryApplyEditRequestFromHostAsync that reads the same id from host properties
    /// skips it instead of loading twice. Ids of 0 or less are ignored. If the forced load fails,
    /// the host's properties are applied as well when they name a case to edit, and the pending id
    /// is retried after the next render pass.
    /// </summary>
    private async void HostOpenCaseForEditRequested_Internal(int caseId)
    {
        try
        {
            EnsureViewModel();

            var vm = ViewModel;
            if (vm == null) return;

            if (caseId <= 0) return;

            _pendingExternalEditCaseId = caseId;

            _lastAppliedHostIsEditMode = true;
            _lastAppliedHostEditCaseId = caseId;

            var didForce = await TryForceLoadCaseIntoVmAsync(vm, caseId);
            if (didForce)
            {
                _pendingExternalEditCaseId = null;
                TryApplyEditPermissionsToVm();
                TryEnsureSelectedPowerVisibleInList(vm);
                TryWireSessionsVmPropertyChangedOnce();
                TryBringSelectedSessionIntoViewDeferred();
                return;
            }

            if (TryGetHostEditRequest(out var hostIsEdit, out var hostCaseId) && hostIsEdit && hostCaseId > 0)
                _ = TryApplyEditRequestFromHostAsync();
            TryApplyEditPermissionsToVm();
            TryEnsureSelectedPowerVisibleInList(vm);

            RetryPendingExternalEditAfterRender();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The view model whose RequestBackToCasesList event and session attachment delegate were last
    /// attached.
    /// </summary>
    private bool _didWireVmRequestHandlers;
    private LegalCasesWizardViewModel? _wiredVmRequestSource;

    /// <summary>
    /// On the same view model only the session delegate is reapplied, because SessionsVm can be
    /// replaced while the wizard view model stays the same; a different view model is unwired
    /// first.
    /// </summary>
    private void TryWireVmRequestHandlersOnce()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null)
                return;

            if (_didWireVmRequestHandlers && ReferenceEquals(_wiredVmRequestSource, vm))
            {
                TryApplySessionActionDelegates(vm);
                return;
            }

            UnwireVmRequestHandlers();

            _wiredVmRequestSource = vm;
            _didWireVmRequestHandlers = true;

            try
            {
                vm.RequestBackToCasesList -= Vm_RequestBackToCasesList;
                vm.RequestBackToCasesList += Vm_RequestBackToCasesList;
            }
            catch
            {
            }

            TryApplySessionActionDelegates(vm);
        }
        catch
        {
        }
    }

    private void UnwireVmRequestHandlers()
    {
        try
        {
            if (_wiredVmRequestSource != null)
            {
                try
                {
                    _wiredVmRequestSource.RequestBackToCasesList -= Vm_RequestBackToCasesList;
                }
                catch
                {
                }

                try
                {
                    if (_wiredVmRequestSource.SessionsVm != null)
                    {
                        // ManageAttachmentsRequested is a single delegate property rather than an
                        // event, so setting it to null is how this control detaches.
                        _wiredVmRequestSource.SessionsVm.ManageAttachmentsRequested = null;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        finally
        {
            _wiredVmRequestSource = null;
            _didWireVmRequestHandlers = false;
        }
    }

    private void TryApplySessionActionDelegates(LegalCasesWizardViewModel vm)
    {
        try
        {
            if (vm == null || vm.SessionsVm == null)
                return;

            vm.SessionsVm.ManageAttachmentsRequested = HandleManageSessionAttachmentsRequested;
        }
        catch
        {
        }
    }

    /// <summary>
    /// async void because it is an event handler; exceptions are caught inside.
    /// </summary>
    private async void Vm_RequestBackToCasesList()
    {
        try
        {
            await NavigateBackToCasesListAndRefreshAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens LegalCaseSessionWindow modally for the chosen session. The case id comes from the
    /// session when it is positive, otherwise from the view model's EditingLegalCaseId; with
    /// neither, a status message is set and nothing opens. Only a dialog result of true reloads the
    /// case and its sessions, reselecting the same session so the grid scrolls back to it.
    /// </summary>
    private async void HandleManageSessionAttachmentsRequested(LegalCaseSession session)
    {
        try
        {
            EnsureViewModel();

            var vm = ViewModel;
            if (vm == null)
                return;

            if (session == null || session.Id <= 0)
            {
                vm.SaveStatusMessage = "اختر جلسة صحيحة أولاً.";
                return;
            }

            int legalCaseId;
            try
            {
                legalCaseId = session.LegalCaseId;
            }
            catch
            {
                legalCaseId = 0;
            }

            if (legalCaseId <= 0)
            {
                legalCaseId = vm.EditingLegalCaseId ?? 0;
            }

            if (legalCaseId <= 0)
            {
                vm.SaveStatusMessage = "معرّف القضية غير متوفر لفتح مرفقات الجلسة.";
                return;
            }

            Window? owner = null;
            try
            {
                // The owner is this control's window when it is in one, otherwise the
                // application's main window; without an owner the dialog still opens.
                owner = Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow;
            }
            catch
            {
                owner = System.Windows.Application.Current?.MainWindow;
            }

            var win = new LegalCaseSessionWindow(legalCaseId, session.Id);
            try
            {
                if (owner != null)
                    win.Owner = owner;
            }
            catch
            {
            }

            bool? dr = null;
            try
            {
                // If ShowDialog throws, the window is shown modeless and the result is treated as
                // false, so no reload happens.
                dr = win.ShowDialog();
            }
            catch
            {
                try
                {
                    win.Show();
                }
                catch
                {
                }

                dr = false;
            }

            if (dr == true)
            {
                try
                {
                    // LoadCaseAsync is tried only when LoadForEditAsync throws.
                    await vm.LoadForEditAsync(legalCaseId);
                }
                catch
                {
                    try
                    {
                        await vm.LoadCaseAsync(legalCaseId);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // If the combined call throws, sessions are loaded and the session is selected
                    // by id as two separate steps.
                    await vm.SessionsVm.LoadSessionsAndSelectSessionAsync(legalCaseId, session.Id);
                }
                catch
                {
                    try
                    {
                        await vm.SessionsVm.LoadSessionsAsync(legalCaseId);
                    }
                    catch
                    {
                    }

                    try
                    {
                        vm.SessionsVm.SelectSessionById(session.Id);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    vm.UpdateNextSessionAlert();
                }
                catch
                {
                }

                // Deferred so the grid has created rows for the reloaded sessions before it
                // scrolls.
                TryBringSelectedSessionIntoViewDeferred();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the host's edit mode and case id and pushes them into the view model. A request is new
    /// when edit mode is off or the id is 0 or less. A repeat of the last applied pair is skipped,
    /// except that a new-case request while the wizard still holds an existing case always goes
    /// through. Example: after editing case 42, the host reports (false, 0) twice; the first call
    /// resets the form and the second is skipped.
    /// </summary>
    private async System.Threading.Tasks.Task TryApplyEditRequestFromHostAsync()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null)
                return;

            if (!TryGetHostEditRequest(out var isEditMode, out var editCaseId))
                return;

            var isNew = !isEditMode || editCaseId <= 0;
            // True when the host asks for a new case but the view model still shows a loaded one.
            // Only then is the form wiped, so a new case the user is typing is not cleared by a
            // repeated request.
            var looksLikeUserTypedNew = isNew && IsWizardInExistingCaseMode(vm);

            if (_lastAppliedHostIsEditMode.HasValue && _lastAppliedHostEditCaseId.HasValue &&
                _lastAppliedHostIsEditMode.Value == isEditMode && _lastAppliedHostEditCaseId.Value == editCaseId &&
                !looksLikeUserTypedNew)
            {
                return;
            }

            _lastAppliedHostIsEditMode = isEditMode;
            _lastAppliedHostEditCaseId = editCaseId;

            if (isNew)
            {
                _pendingExternalEditCaseId = null;

                ApplyNewCaseRequestToVm(vm, looksLikeUserTypedNew);
                TryApplyEditPermissionsToVm();
                return;
            }

            // Kept pending until a load succeeds, so later Loaded events and render-pass retries
            // can finish it.
            _pendingExternalEditCaseId = editCaseId;

            var loaded = await TryForceLoadCaseIntoVmAsync(vm, editCaseId);
            if (loaded)
            {
                _pendingExternalEditCaseId = null;
                TryApplyEditPermissionsToVm();
                TryEnsureSelectedPowerVisibleInList(vm);
                TryWireSessionsVmPropertyChangedOnce();
                TryBringSelectedSessionIntoViewDeferred();
                return;
            }

            // The load has not succeeded yet; it is retried after the next render pass.
            RetryPendingExternalEditAfterRender();

            TryApplyEditPermissionsToVm();
            TryEnsureSelectedPowerVisibleInList(vm);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Without resetForm, only the edit flags and ids are cleared, leaving whatever the user has
    /// typed. With it, ResetForNewCase is tried, then ClearForm if that throws, and the powers list
    /// is filtered again, so expired powers are dropped now that no case id is set.
    /// </summary>
    private void ApplyNewCaseRequestToVm(LegalCasesWizardViewModel vm, bool resetForm)
    {
        try
        {
            if (resetForm)
            {
                try
                {
                    vm.ResetForNewCase();
                }
                catch
                {
                    try
                    {
                        vm.ClearForm();
                    }
                    catch
                    {
                    }
                }
            }

            // Every known edit-flag name is set; names the view model lacks are skipped by
            // TrySetVmBoolProperty without error.
            TrySetVmBoolProperty(vm, "IsCaseEditMode", false);
            TrySetVmBoolProperty(vm, "IsEditMode", false);
            TrySetVmBoolProperty(vm, "IsEditing", false);
            TrySetVmBoolProperty(vm, "IsEdit", false);

            TrySetVmNullIntProperty(vm, "EditingLegalCaseId");
            TrySetVmNullIntProperty(vm, "EditCaseId");
            TrySetVmNullIntProperty(vm, "LegalCaseId");

            if (resetForm)
            {
                try { EnsureValidPowersProviderWrapped(vm); } catch { }
                try { vm.RefreshValidPowers(); } catch { }
                try { TryWireVmRequestHandlersOnce(); } catch { }
                try { TryWireSessionsVmPropertyChangedOnce(); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A positive EditingLegalCaseId or any of the four edit flags counts as existing-case mode; a
    /// throw counts as not.
    /// </summary>
    private static bool IsWizardInExistingCaseMode(LegalCasesWizardViewModel vm)
    {
        try
        {
            if (vm == null)
                return false;

            if (vm.EditingLegalCaseId.HasValue && vm.EditingLegalCaseId.Value > 0)
                return true;

            return vm.IsEditMode || vm.IsCaseEditMode || vm.IsEditing || vm.IsEdit;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true whenever a host context is found, even if it has none of the listed properties;
    /// the result is then (false, 0), which callers treat as a new-case request. For each value the
    /// first listed property that exists and has the right type wins; for example, a host with
    /// IsEditMode = true and SelectedCaseId = 17 yields (true, 17).
    /// </summary>
    private bool TryGetHostEditRequest(out bool isEditMode, out int editCaseId)
    {
        isEditMode = false;
        editCaseId = 0;

        try
        {
            object? hostObj = FindHostDataContext(this);
            if (hostObj == null)
                return false;

            var b =
                TryGetBoolProperty(hostObj, "IsCaseEditMode") ??
                TryGetBoolProperty(hostObj, "IsEditMode") ??
                TryGetBoolProperty(hostObj, "IsEditingCase") ??
                TryGetBoolProperty(hostObj, "IsEditing") ??
                false;

            var id =
                TryGetIntProperty(hostObj, "EditCaseId") ??
                TryGetIntProperty(hostObj, "EditingCaseId") ??
                TryGetIntProperty(hostObj, "SelectedCaseId") ??
                TryGetIntProperty(hostObj, "CurrentCaseId") ??
                0;

            isEditMode = b;
            editCaseId = id;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks up from start, preferring the logical parent and using the visual parent only when
    /// there is none. Returns the first non-null DataContext that is not a wizard view model, or
    /// null at the root. Because DataContext inherits, this is the nearest ancestor context that
    /// differs from the wizard's.
    /// </summary>
    private static object? FindHostDataContext(DependencyObject start)
    {
        try
        {
            DependencyObject? cur = start;

            while (cur != null)
            {
                if (cur is FrameworkElement fe)
                {
                    var dc = fe.DataContext;
                    if (dc != null && dc is not LegalCasesWizardViewModel)
                        return dc;
                }

                var lp = LogicalTreeHelper.GetParent(cur);
                if (lp != null)
                {
                    cur = lp;
                    continue;
                }

                cur = VisualTreeHelper.GetParent(cur);
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes an int into an int, int?, long or long? property. Any other type, a read-only
    /// property or an absent property gives false.
    /// </summary>
    private static bool TrySetVmIntProperty(object vm, string propName, int value)
    {
        try
        {
            var p = vm.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null || !p.CanWrite)
                return false;

            var t = p.PropertyType;

            if (t == typeof(int))
            {
                p.SetValue(vm, value);
                return true;
            }

            if (t == typeof(int?))
            {
                p.SetValue(vm, (int?)value);
                return true;
            }

            if (t == typeof(long))
            {
                p.SetValue(vm, (long)value);
                return true;
            }

            if (t == typeof(long?))
            {
                p.SetValue(vm, (long?)value);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clears only nullable int or long properties; a non-nullable property is left unchanged and
    /// false is returned.
    /// </summary>
    private static bool TrySetVmNullIntProperty(object vm, string propName)
    {
        try
        {
            var p = vm.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null || !p.CanWrite)
                return false;

            var t = p.PropertyType;

            if (t == typeof(int?))
            {
                p.SetValue(vm, null);
                return true;
            }

            if (t == typeof(long?))
            {
                p.SetValue(vm, null);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySetVmBoolProperty(object vm, string propName, bool value)
    {
        try
        {
            var p = vm.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null || !p.CanWrite)
                return false;

            var t = p.PropertyType;

            if (t == typeof(bool))
            {
                p.SetValue(vm, value);
                return true;
            }

            if (t == typeof(bool?))
            {
                p.SetValue(vm, value);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A case counts as loaded only when EditingLegalCaseId equals the id and some loaded content
    /// is present: a positive CustomerId, a selected customer with a positive id, or a non-blank
    /// case number. The id alone is not enough, because TryForceLoadCaseIntoVmAsync sets it before
    /// loading.
    /// </summary>
    private static bool IsVmLoadedForCase(LegalCasesWizardViewModel vm, int caseId)
    {
        try
        {
            if (vm == null || caseId <= 0)
                return false;

            if ((vm.EditingLegalCaseId ?? 0) != caseId)
                return false;

            if (vm.CustomerId.HasValue && vm.CustomerId.Value > 0)
                return true;

            if (vm.SelectedCustomer != null && vm.SelectedCustomer.Id > 0)
                return true;

            if (!string.IsNullOrWhiteSpace(vm.CaseNumber))
                return true;

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Busy with the id unset, or already equal to the target, counts as still loading this case;
    /// busy on another case does not.
    /// </summary>
    private static bool IsVmStillLoadingCase(LegalCasesWizardViewModel vm, int caseId)
    {
        try
        {
            if (vm == null || caseId <= 0)
                return false;

            var currentId = vm.EditingLegalCaseId ?? 0;
            return vm.IsBusy && (currentId == 0 || currentId == caseId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Used after executing a command, which gives no task to await. It polls up to 120 times: the
    /// first pause yields to the dispatcher at Background priority and later ones at Render, then
    /// it waits 50 ms while the view model is busy and 25 ms otherwise. If the view model is not
    /// busy after 20 rounds, polling stops. The worst case is about 120 × 50 ms = 6 s; an idle view
    /// model gives up after about 21 × 25 ms ≈ 0.5 s plus dispatcher time.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> WaitForVmToFinishLoadingCaseAsync(LegalCasesWizardViewModel vm, int caseId)
    {
        try
        {
            if (IsVmLoadedForCase(vm, caseId))
                return true;

            for (var i = 0; i < 120; i++)
            {
                try
                {
                    var priority = i == 0
                        ? DispatcherPriority.Background
                        : DispatcherPriority.Render;

                    // Yielding to the dispatcher lets pending UI-thread work such as bindings and
                    // continuations run, which is where a command-started load would finish.
                    await Dispatcher.InvokeAsync(static () => { }, priority);
                }
                catch
                {
                }

                if (IsVmLoadedForCase(vm, caseId))
                    return true;

                var stillLoading = IsVmStillLoadingCase(vm, caseId);
                if (!stillLoading && i >= 20)
                    break;

                try
                {
                    await System.Threading.Tasks.Task.Delay(stillLoading ? 50 : 25);
                }
                catch
                {
                }
            }

            return IsVmLoadedForCase(vm, caseId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Finds a method by exact name, public or not, that takes one int, int?, long or long?
    /// parameter, converts the id to that type and invokes it. A returned Task is awaited, so true
    /// means the call finished without throwing; a void method returns true right after the call.
    /// Overloads sharing the name make GetMethod throw, which gives false.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> TryInvokeVmMethodWithIntAsync(object vm, string methodName, int id)
    {
        try
        {
            var mi = vm.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (mi == null)
                return false;

            var ps = mi.GetParameters();
            if (ps.Length != 1)
                return false;

            var t = ps[0].ParameterType;

            object? arg = null;

            if (t == typeof(int))
                arg = id;
            else if (t == typeof(int?))
                arg = (int?)id;
            else if (t == typeof(long))
                arg = (long)id;
            else if (t == typeof(long?))
                arg = (long?)id;
            else
                return false;

            var res = mi.Invoke(vm, new[] { arg });
            var task = res as System.Threading.Tasks.Task;
            if (task != null)
                await task;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the method and returns true without waiting. A returned task gets a continuation that
    /// reads its Exception, which marks any fault as observed so it is not later reported as an
    /// unobserved task exception; the fault is otherwise ignored.
    /// </summary>
    private static bool TryInvokeVmMethodNoArgs(object vm, string methodName)
    {
        try
        {
            var mi = vm.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (mi == null)
                return false;

            var ps = mi.GetParameters();
            if (ps.Length != 0)
                return false;

            var res = mi.Invoke(vm, Array.Empty<object?>());
            var task = res as System.Threading.Tasks.Task;
            if (task != null)
            {
                task.ContinueWith(
                    t =>
                    {
                        try
                        {
                            _ = t.Exception;
                        }
                        catch
                        {
                        }
                    },
                    System.Threading.Tasks.TaskScheduler.Default);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Executes the command with the boxed id if CanExecute accepts it, otherwise with null if that
    /// is accepted. True means Execute was called, not that the work has finished.
    /// </summary>
    private static bool TryExecuteVmCommandWithInt(object vm, string commandPropName, int id)
    {
        try
        {
            var p = vm.GetType().GetProperty(commandPropName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
                return false;

            var cmd = p.GetValue(vm) as ICommand;
            if (cmd == null)
                return false;

            if (cmd.CanExecute(id))
            {
                cmd.Execute(id);
                return true;
            }

            if (cmd.CanExecute((object)id))
            {
                cmd.Execute((object)id);
                return true;
            }

            if (cmd.CanExecute(null))
            {
                cmd.Execute(null);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for an absent property, a null value or a non-bool value, so callers can chain
    /// alternatives with ??.
    /// </summary>
    private static bool? TryGetBoolProperty(object obj, string propName)
    {
        try
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
                return null;

            var v = p.GetValue(obj);
            if (v == null)
                return null;

            if (v is bool b)
                return b;

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts an int, or a long that fits in int; a larger long throws on the checked conversion
    /// and is reported as null.
    /// </summary>
    private static int? TryGetIntProperty(object obj, string propName)
    {
        try
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
                return null;

            var v = p.GetValue(obj);
            if (v == null)
                return null;

            if (v is int i)
                return i;

            if (v is long l)
                return checked((int)l);

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A boxed bool? that has a value is a boxed bool, so the first type check also covers nullable
    /// properties.
    /// </summary>
    private static bool? TryGetBoolPropFromObj(object obj, string propName)
    {
        try
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
                return null;

            var v = p.GetValue(obj);
            if (v == null)
                return null;

            if (v is bool b)
                return b;

            if (v is bool?)
                return (bool?)v;

            return null;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? TryGetDateTimePropFromObj(object obj, string propName)
    {
        try
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
                return null;

            var v = p.GetValue(obj);
            if (v == null)
                return null;

            if (v is DateTime dt)
                return dt;

            if (v is DateTime?)
                return (DateTime?)v;

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A power is unusable for a new case when IsExpired or IsEnded is true, when IsActive or
    /// IsValid is false, or when any listed end-date property lies before today. Missing properties
    /// are ignored. Dates compare by day only, so a power ending today still counts as valid and
    /// one that ended yesterday does not.
    /// </summary>
    private static bool IsExpiredPowerForNewCase(LegalCasesWizardViewModel.PowerOfAttorneyPickItem p)
    {
        try
        {
            if (TryGetBoolPropFromObj(p, "IsExpired") == true)
                return true;

            if (TryGetBoolPropFromObj(p, "IsActive") == false)
                return true;

            if (TryGetBoolPropFromObj(p, "IsValid") == false)
                return true;

            if (TryGetBoolPropFromObj(p, "IsEnded") == true)
                return true;

            var names = new[]
            {
                "EndsOn",
                "EndDate",
                "ExpiryDate",
                "ExpiresOn",
                "ValidTo",
                "ValidUntil",
                "EndOn",
                "ExpirationDate"
            };

            foreach (var n in names)
            {
                var dt = TryGetDateTimePropFromObj(p, n);
                if (dt == null)
                    continue;

                if (dt.Value.Date < DateTime.Today)
                    return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The identity used to compare powers: the first positive value among Id, PowerOfAttorneyId
    /// and PoAId, or null when none is positive.
    /// </summary>
    private static int? TryGetPowerKey(LegalCasesWizardViewModel.PowerOfAttorneyPickItem p)
    {
        try
        {
            var id = TryReadIntProp(p, "Id");
            if (id != null && id.Value > 0)
                return id.Value;

            id = TryReadIntProp(p, "PowerOfAttorneyId");
            if (id != null && id.Value > 0)
                return id.Value;

            id = TryReadIntProp(p, "PoAId");
            if (id != null && id.Value > 0)
                return id.Value;

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// When an existing case is being edited, keeps the saved power in the list even if filtering
    /// left it out, so a list-bound selector can still show it. The match is by key when the
    /// selected power has one, otherwise by reference. A missing item is inserted at the top, or
    /// appended if Insert throws. Nothing happens for new cases.
    /// </summary>
    private static void TryEnsureSelectedPowerVisibleInList(LegalCasesWizardViewModel vm)
    {
        try
        {
            if (vm == null)
                return;

            var hasEditId = vm.EditingLegalCaseId.HasValue && vm.EditingLegalCaseId.Value > 0;
            if (!hasEditId)
                return;

            var sel = vm.SelectedPowerOfAttorney;
            if (sel == null)
                return;

            var list = vm.ValidPowersOfAttorney;
            if (list == null)
                return;

            try
            {
                var selKey = TryGetPowerKey(sel);
                if (selKey != null)
                {
                    foreach (var x in list)
                    {
                        if (x == null) continue;
                        var k = TryGetPowerKey(x);
                        if (k != null && k.Value == selKey.Value)
                            return;
                    }
                }
                else
                {
                    foreach (var x in list)
                    {
                        if (ReferenceEquals(x, sel))
                            return;
                    }
                }
            }
            catch
            {
            }

            try
            {
                list.Insert(0, sel);
            }
            catch
            {
                try
                {
                    list.Add(sel);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retries the pending event-driven load. On failure it schedules one retry after the next
    /// render pass, unless one is already scheduled or the control is not loaded; later Loaded and
    /// DataContext changes try again while the id stays pending. A successful load, a new-case
    /// request or OnCloseClicked clears the id.
    /// </summary>
    private async System.Threading.Tasks.Task TryProcessPendingExternalEditRequestAsync()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null)
                return;

            if (!_pendingExternalEditCaseId.HasValue || _pendingExternalEditCaseId.Value <= 0)
                return;

            var id = _pendingExternalEditCaseId.Value;

            var ok = await TryForceLoadCaseIntoVmAsync(vm, id);
            if (ok)
            {
                _pendingExternalEditCaseId = null;
                TryApplyEditPermissionsToVm();
                TryEnsureSelectedPowerVisibleInList(vm);
                TryWireSessionsVmPropertyChangedOnce();
                TryBringSelectedSessionIntoViewDeferred();
                return;
            }

            RetryPendingExternalEditAfterRender();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Render priority runs after layout, so the retry happens once bindings and the visual tree
    /// have caught up with the last change. The lambda is async void, and its body catches
    /// everything.
    /// </summary>
    private void RetryPendingExternalEditAfterRender()
    {
        if (_isPendingRetryScheduled || !IsLoaded)
            return;

        _isPendingRetryScheduled = true;

        try
        {
            Dispatcher.BeginInvoke(
                new Action(async () =>
                {
                    try
                    {
                        await TryProcessPendingExternalEditRequestAsync();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        _isPendingRetryScheduled = false;
                    }
                }),
                DispatcherPriority.Render);
        }
        catch
        {
            _isPendingRetryScheduled = false;
        }
    }

    /// <summary>
    /// Forces the view model into edit mode for caseId and asks it to load. Edit flags and id
    /// properties are set first, so filters keyed on EditingLegalCaseId, such as the power expiry
    /// filter, already see edit mode when the load runs. Known method names are then tried in
    /// order, then known commands, and finally any method or command whose name looks like a case
    /// loader.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> TryForceLoadCaseIntoVmAsync(LegalCasesWizardViewModel vm, int caseId)
    {
        try
        {
            if (vm == null) return false;
            if (caseId <= 0) return false;

            TrySetVmBoolProperty(vm, "IsCaseEditMode", true);
            TrySetVmBoolProperty(vm, "IsEditMode", true);
            TrySetVmBoolProperty(vm, "IsEditing", true);
            TrySetVmBoolProperty(vm, "IsEdit", true);

            TrySetVmIntProperty(vm, "EditingLegalCaseId", caseId);
            TrySetVmIntProperty(vm, "LegalCaseId", caseId);
            TrySetVmIntProperty(vm, "EditCaseId", caseId);

            // Each name is used only if a method with that name exists and takes a single integer
            // parameter; a throw, including one from the awaited task, moves on to the next name.
            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadForEditAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadForEdit", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadCaseForEditAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadCaseForEdit", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadCaseAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadCase", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadExistingCaseAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadExistingCase", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "OpenCaseForEditAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "OpenCaseForEdit", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "OpenForEditAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "OpenForEdit", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "EditCaseAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "EditCase", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadByIdAsync", caseId))
                return true;

            if (await TryInvokeVmMethodWithIntAsync(vm, "LoadById", caseId))
                return true;

            // Commands give nothing to await, so success is judged by
            // WaitForVmToFinishLoadingCaseAsync seeing the case in the view model.
            if (TryExecuteVmCommandWithInt(vm, "LoadForEditCommand", caseId))
                return await WaitForVmToFinishLoadingCaseAsync(vm, caseId);

            if (TryExecuteVmCommandWithInt(vm, "LoadCaseCommand", caseId))
                return await WaitForVmToFinishLoadingCaseAsync(vm, caseId);

            if (TryExecuteVmCommandWithInt(vm, "LoadEditingCaseCommand", caseId))
                return await WaitForVmToFinishLoadingCaseAsync(vm, caseId);

            if (TryExecuteVmCommandWithInt(vm, "OpenCaseForEditCommand", caseId))
                return await WaitForVmToFinishLoadingCaseAsync(vm, caseId);

            if (TryExecuteVmCommandWithInt(vm, "EditCaseCommand", caseId))
                return await WaitForVmToFinishLoadingCaseAsync(vm, caseId);

            if (await TryInvokeFirstMatchingVmMethodWithIntAsync(vm, caseId))
                return await WaitForVmToFinishLoadingCaseAsync(vm, caseId);

            if (TryExecuteFirstMatchingVmCommandWithInt(vm, caseId))
                return await WaitForVmToFinishLoadingCaseAsync(vm, caseId);

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scans methods by name. The lower-cased name must contain one of load, open or edit and one
    /// of case, legal, existing or byid, and the method must take a single integer parameter.
    /// Example: LoadLegalCaseDetails(int) qualifies, while DeleteCase(int) and LoadCase(string) do
    /// not. Reflection returns methods in no fixed order, so when several match, which one runs
    /// first is not defined.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> TryInvokeFirstMatchingVmMethodWithIntAsync(object vm, int caseId)
    {
        try
        {
            var ms = vm.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var mi in ms)
            {
                try
                {
                    var nm = (mi.Name ?? string.Empty).ToLowerInvariant();

                    if (!ContainsAnyToken(nm, new[] { "load", "open", "edit" }))
                        continue;

                    if (!ContainsAnyToken(nm, new[] { "case", "legal", "existing", "byid" }))
                        continue;

                    var ps = mi.GetParameters();
                    if (ps.Length != 1)
                        continue;

                    var t = ps[0].ParameterType;
                    if (t != typeof(int) && t != typeof(int?) && t != typeof(long) && t != typeof(long?))
                        continue;

                    if (await TryInvokeVmMethodWithIntAsync(vm, mi.Name, caseId))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies the same name rule as the method scan to ICommand properties.
    /// </summary>
    private static bool TryExecuteFirstMatchingVmCommandWithInt(object vm, int caseId)
    {
        try
        {
            var props = vm.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (var p in props)
            {
                try
                {
                    if (!typeof(ICommand).IsAssignableFrom(p.PropertyType))
                        continue;

                    var nm = (p.Name ?? string.Empty).ToLowerInvariant();

                    if (!ContainsAnyToken(nm, new[] { "load", "open", "edit" }))
                        continue;

                    if (!ContainsAnyToken(nm, new[] { "case", "legal", "existing", "byid" }))
                        continue;

                    if (TryExecuteVmCommandWithInt(vm, p.Name, caseId))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Case-insensitive substring test; blank tokens are skipped and a blank value never matches.
    /// </summary>
    private static bool ContainsAnyToken(string value, params string[] tokens)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (tokens == null || tokens.Length == 0)
                return false;

            foreach (var t in tokens)
            {
                if (string.IsNullOrWhiteSpace(t))
                    continue;

                if (value.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The provider in place before wrapping; the wrapper calls it and filters its output. It is
    /// reset on a view model swap, so the next wrap captures the new view model's provider.
    /// </summary>
    private bool _didWrapValidPowersProvider;
    private Func<IEnumerable<LegalCasesWizardViewModel.PowerOfAttorneyPickItem>>? _originalValidPowersProvider;

    /// <summary>
    /// Replaces ValidPowersProvider once with a filter around the original. With a positive
    /// CustomerId only that customer's powers are kept, and with no customer the list passes
    /// through unfiltered. For a new case expired powers are also dropped. Example: with customer 7
    /// and powers A (customer 7, expired), B (customer 7, active) and C (customer 9), a new case
    /// gets [B] and an edited case gets [A, B]. CustomerId and EditingLegalCaseId are read each
    /// time the provider is called.
    /// </summary>
    private void EnsureValidPowersProviderWrapped(LegalCasesWizardViewModel vm)
    {
        try
        {
            if (_didWrapValidPowersProvider)
                return;

            if (vm.ValidPowersProvider == null)
                return;

            if (_originalValidPowersProvider == null)
                _originalValidPowersProvider = vm.ValidPowersProvider;

            var original = _originalValidPowersProvider;

            vm.ValidPowersProvider = () =>
            {
                try
                {
                    var src = original?.Invoke() ?? Enumerable.Empty<LegalCasesWizardViewModel.PowerOfAttorneyPickItem>();

                    var cid = vm.CustomerId;
                    if (cid == null || cid.Value <= 0)
                        return src;

                    var filtered = src.Where(p =>
                    {
                        try
                        {
                            // Once a customer is chosen, powers with no customer are dropped.
                            if (p.CustomerId == null || p.CustomerId.Value <= 0)
                                return false;

                            return p.CustomerId.Value == cid.Value;
                        }
                        catch
                        {
                            return false;
                        }
                    });

                    if (vm.EditingLegalCaseId == null || vm.EditingLegalCaseId.Value <= 0)
                    {
                        filtered = filtered.Where(p => !IsExpiredPowerForNewCase(p));
                    }

                    return filtered;
                }
                catch
                {
                    return Enumerable.Empty<LegalCasesWizardViewModel.PowerOfAttorneyPickItem>();
                }
            };

            _didWrapValidPowersProvider = true;
        }
        catch
        {
        }
    }

    private bool _didWireVmPropertyChanged;
    private LegalCasesWizardViewModel? _wiredVm;

    /// <summary>
    /// Unlike the other Try...Once methods, this one does not compare against the attached view
    /// model; a swap depends on the callers resetting _didWireVmPropertyChanged.
    /// </summary>
    private void TryWireVmPropertyChangedOnce()
    {
        if (_didWireVmPropertyChanged)
            return;

        var vm = ViewModel;
        if (vm == null)
            return;

        _didWireVmPropertyChanged = true;
        _wiredVm = vm;

        try
        {
            vm.PropertyChanged -= Vm_PropertyChanged;
            vm.PropertyChanged += Vm_PropertyChanged;
        }
        catch
        {
        }
    }

    private void UnwireVmPropertyChanged()
    {
        try
        {
            if (_wiredVm != null)
            {
                _wiredVm.PropertyChanged -= Vm_PropertyChanged;
            }
        }
        catch
        {
        }
        finally
        {
            _wiredVm = null;
            _didWireVmPropertyChanged = false;
        }
    }

    /// <summary>
    /// Reacts to four view model properties. A new SessionsVm needs the attachment delegate and the
    /// sessions listener moved to it. A positive EditingLegalCaseId or a changed CustomerId reruns
    /// the power filter, cities and edit permission, since all three depend on the customer or the
    /// case. A newly selected power is kept visible in the list.
    /// </summary>
    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (sender is not LegalCasesWizardViewModel vm)
                return;

            if (string.Equals(e.PropertyName, nameof(LegalCasesWizardViewModel.SessionsVm), StringComparison.Ordinal))
            {
                TryApplySessionActionDelegates(vm);
                UnwireSessionsVmPropertyChanged();
                TryWireSessionsVmPropertyChangedOnce();
                TryBringSelectedSessionIntoViewDeferred();
                return;
            }

            if (string.Equals(e.PropertyName, nameof(LegalCasesWizardViewModel.EditingLegalCaseId), StringComparison.Ordinal))
            {
                var id = vm.EditingLegalCaseId ?? 0;
                // Clearing the id to null or 0 does nothing here; the new-case paths do their own
                // refresh.
                if (id > 0)
                {
                    try { EnsureValidPowersProviderWrapped(vm); } catch { }
                    try { vm.RefreshValidPowers(); } catch { }
                    TryEnsureSelectedPowerVisibleInList(vm);
                    try { vm.RefreshCities(); } catch { }
                    TryApplyEditPermissionsToVm();

                    TryWireSessionsVmPropertyChangedOnce();
                    TryBringSelectedSessionIntoViewDeferred();
                }
                return;
            }

            if (string.Equals(e.PropertyName, nameof(LegalCasesWizardViewModel.CustomerId), StringComparison.Ordinal))
            {
                try { EnsureValidPowersProviderWrapped(vm); } catch { }
                try { vm.RefreshValidPowers(); } catch { }
                TryEnsureSelectedPowerVisibleInList(vm);
                try { vm.RefreshCities(); } catch { }
                TryApplyEditPermissionsToVm();
                return;
            }

            if (string.Equals(e.PropertyName, nameof(LegalCasesWizardViewModel.SelectedPowerOfAttorney), StringComparison.Ordinal))
            {
                TryEnsureSelectedPowerVisibleInList(vm);
                return;
            }
        }
        catch
        {
        }
    }

    private bool _didWireSessionsVmPropertyChanged;
    private LegalCaseSessionsViewModel? _wiredSessionsVm;

    /// <summary>
    /// Follows SessionsVm as it is replaced: running again with the same instance does nothing, and
    /// a different instance first detaches the old listener.
    /// </summary>
    private void TryWireSessionsVmPropertyChangedOnce()
    {
        try
        {
            var sessionsVm = GetSessionsVm();
            if (sessionsVm == null)
                return;

            if (_didWireSessionsVmPropertyChanged && ReferenceEquals(_wiredSessionsVm, sessionsVm))
                return;

            UnwireSessionsVmPropertyChanged();

            _wiredSessionsVm = sessionsVm;
            _didWireSessionsVmPropertyChanged = true;

            try
            {
                _wiredSessionsVm.PropertyChanged -= SessionsVm_PropertyChanged;
                _wiredSessionsVm.PropertyChanged += SessionsVm_PropertyChanged;
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    private void UnwireSessionsVmPropertyChanged()
    {
        try
        {
            if (_wiredSessionsVm != null)
            {
                try
                {
                    _wiredSessionsVm.PropertyChanged -= SessionsVm_PropertyChanged;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        finally
        {
            _wiredSessionsVm = null;
            _didWireSessionsVmPropertyChanged = false;
        }
    }

    /// <summary>
    /// An empty or null property name means all properties changed, so it also triggers scrolling.
    /// </summary>
    private void SessionsVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(e?.PropertyName) ||
                string.Equals(e!.PropertyName, nameof(LegalCaseSessionsViewModel.SelectedSession), StringComparison.Ordinal) ||
                string.Equals(e.PropertyName, nameof(LegalCaseSessionsViewModel.LegalCaseId), StringComparison.Ordinal))
            {
                TryBringSelectedSessionIntoViewDeferred();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads SessionsVm by reflection; returns null when the property is missing, null or of
    /// another type.
    /// </summary>
    private LegalCaseSessionsViewModel? GetSessionsVm()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null)
                return null;

            var p = vm.GetType().GetProperty("SessionsVm", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
                return null;

            return p.GetValue(vm) as LegalCaseSessionsViewModel;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Posted at Render priority, so it runs after pending layout, when the DataGrid exists and is
    /// bound to the current sessions.
    /// </summary>
    private void TryBringSelectedSessionIntoViewDeferred()
    {
        try
        {
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        TryBringSelectedSessionIntoView();
                    }
                    catch
                    {
                    }
                }),
                DispatcherPriority.Render);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Selects the session in its DataGrid, scrolls to it, brings the row into view and moves focus
    /// from the row to the next element. It then brings the grid's nearest Border ancestor into
    /// view so the enclosing panel shows as well. When the row container has not been generated,
    /// the grid itself is brought into view instead.
    /// </summary>
    private void TryBringSelectedSessionIntoView()
    {
        try
        {
            var sessionsVm = GetSessionsVm();
            if (sessionsVm == null)
                return;

            var selected = sessionsVm.SelectedSession;
            if (selected == null)
                return;

            // Layout is forced first, so newly bound grids exist before the search.
            UpdateLayout();

            var grid = FindSessionsDataGrid(sessionsVm);
            if (grid == null)
                return;

            try
            {
                if (!ReferenceEquals(grid.SelectedItem, selected))
                    grid.SelectedItem = selected;
            }
            catch
            {
            }

            try
            {
                grid.UpdateLayout();
            }
            catch
            {
            }

            try
            {
                grid.ScrollIntoView(selected);
            }
            catch
            {
            }

            try
            {
                // The layout pass and ScrollIntoView above give a virtualised row its container;
                // without them ContainerFromItem can return null for rows off screen.
                var row = grid.ItemContainerGenerator.ContainerFromItem(selected) as DataGridRow;
                if (row != null)
                {
                    row.BringIntoView();
                    row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
                else
                {
                    grid.BringIntoView();
                }
            }
            catch
            {
                try
                {
                    grid.BringIntoView();
                }
                catch
                {
                }
            }

            try
            {
                var sessionsColumn = TryFindAncestor<Border>(grid);
                if (sessionsColumn != null)
                {
                    sessionsColumn.BringIntoView();
                }
                else
                {
                    grid.BringIntoView();
                }
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The sessions grid is the first DataGrid in this control's visual tree whose DataContext is
    /// the sessions view model itself, compared by reference.
    /// </summary>
    private DataGrid? FindSessionsDataGrid(LegalCaseSessionsViewModel sessionsVm)
    {
        try
        {
            if (sessionsVm == null)
                return null;

            var grids = FindDescendants<DataGrid>(this);
            foreach (var g in grids)
            {
                try
                {
                    if (ReferenceEquals(g.DataContext, sessionsVm))
                        return g;
                }
                catch
                {
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same walk as FindHostDataContext, logical parent first and visual parent otherwise; start
    /// itself is tested first.
    /// </summary>
    private static T? TryFindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        try
        {
            DependencyObject? cur = start;

            while (cur != null)
            {
                if (cur is T match)
                    return match;

                var lp = LogicalTreeHelper.GetParent(cur);
                if (lp != null)
                {
                    cur = lp;
                    continue;
                }

                cur = VisualTreeHelper.GetParent(cur);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Depth-first and parent before children, over the visual tree only, evaluated lazily;
    /// children that throw on access are skipped.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null)
            yield break;

        int childCount = 0;
        try
        {
            childCount = VisualTreeHelper.GetChildrenCount(root);
        }
        catch
        {
            childCount = 0;
        }

        for (int i = 0; i < childCount; i++)
        {
            DependencyObject? child = null;

            try
            {
                child = VisualTreeHelper.GetChild(root, i);
            }
            catch
            {
                child = null;
            }

            if (child == null)
                continue;

            if (child is T t)
                yield return t;

            foreach (var nested in FindDescendants<T>(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Writes the result of DetermineCanEditForCurrentUser to CanEdit and its inverse to
    /// IsReadOnly, for whichever of the two the view model has.
    /// </summary>
    private void TryApplyEditPermissionsToVm()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null) return;

            var canEdit = DetermineCanEditForCurrentUser(vm);

            TrySetVmBoolProperty(vm, "CanEdit", canEdit);
            TrySetVmBoolProperty(vm, "IsReadOnly", !canEdit);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks edit permission in order. Nobody signed in means no, and admin-like users may edit
    /// anything. Otherwise the case needs a customer found in the database, and the user may edit
    /// if they are its primary lawyer or its creator, a team lead whose team contains the owner,
    /// or, for an existing case only, a co-lawyer linked to the customer. Example: user 5, with a
    /// customer whose primary lawyer is 8 and who was created by 5, gets true through the creator
    /// check.
    /// </summary>
    private bool DetermineCanEditForCurrentUser(LegalCasesWizardViewModel vm)
    {
        try
        {
            var ctx = IxreNor.Services.AuthService.GetCurrentUser();
            var me = ctx?.UserId ?? 0;
            if (me <= 0)
                return false;

            // Read before any lookups; only the co-lawyer rule depends on it.
            var isEditMode = vm.EditingLegalCaseId.HasValue && vm.EditingLegalCaseId.Value > 0;

            if (IsAdminLike(ctx))
                return true;

            var cid = vm.CustomerId;
            if (cid == null || cid.Value <= 0)
                return false;

            using var db = IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext();

            var cust = db.Set<IxreNor.Entities.Customer>().AsNoTracking()
                .FirstOrDefault(x => x.Id == cid.Value);

            if (cust == null)
                return false;

            int? primary = null;
            try { primary = cust.PrimaryLawyerUserId; } catch { primary = null; }

            int createdBy = 0;
            try
            {
                // CreatedByUserId is read by reflection and may be an int or a long. A long beyond
                // int range, or any failure, leaves 0, which never matches because the signed-in
                // id is positive.
                var p = cust.GetType().GetProperty("CreatedByUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null)
                {
                    var v = p.GetValue(cust);
                    if (v is int i) createdBy = i;
                    else if (v is long l) createdBy = checked((int)l);
                }
            }
            catch
            {
                createdBy = 0;
            }

            if ((primary != null && primary.Value == me) || createdBy == me)
                return true;

            if (IsTeamLike(ctx))
            {
                // The primary lawyer takes precedence over the creator as owner; 0 means neither
                // is known, and the team check is then skipped.
                var ownerId = (primary != null && primary.Value > 0) ? primary.Value : createdBy;
                if (ownerId > 0 && IsOwnerInMyTeam(ctx, ownerId))
                    return true;
            }

            if (isEditMode)
            {
                try
                {
                    if (IsCoLawyerLinkExistsDynamic(db, cid.Value, me))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks for a customer-lawyer link entity in the model: the first entity type, in model order,
    /// whose CLR name equals or contains one of the candidate names. It then asks the database
    /// whether any row has CustomerId = customerId and UserId = userId, reading both columns by
    /// name through EF.Property so the entity type need not be known at compile time. If there is
    /// no such entity or no way to get its set, or anything fails, the result is false.
    /// </summary>
    private static bool IsCoLawyerLinkExistsDynamic(IxreNor.Infrastructure.AppDbContext db, int customerId, int userId)
    {
        try
        {
            if (db == null || customerId <= 0 || userId <= 0)
                return false;

            var candidates = new[]
            {
                "CustomerCoLawyer",
                "CustomerCoLawyers",
                "CustomerLawyer",
                "CustomerLawyerLink",
                "CustomerLawyerLinks",
                "CustomerSharedLawyer",
                "CustomerSharedLawyers",
                "CustomerLawyerAssignment",
                "CustomerLawyerAssignments"
            };

            var linkEntity = db.Model.GetEntityTypes()
                .FirstOrDefault(x =>
                {
                    try
                    {
                        var clrName = x.ClrType?.Name ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(clrName))
                            return false;

                        // Each entity is tested for an exact match and then for a substring match,
                        // so an earlier entity that matches only by substring wins over a later
                        // exact match.
                        foreach (var c in candidates)
                        {
                            if (string.Equals(clrName, c, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }

                        foreach (var c in candidates)
                        {
                            if (!string.IsNullOrWhiteSpace(c) && clrName.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }

                        return false;
                    }
                    catch
                    {
                        return false;
                    }
                });

            if (linkEntity == null || linkEntity.ClrType == null)
                return false;

            var setObj = InvokeDbSetByType(db, linkEntity.ClrType);
            if (setObj is not System.Linq.IQueryable q0)
                return false;

            var castMi = typeof(System.Linq.Queryable).GetMethods()
                .FirstOrDefault(m => m.Name == "Cast" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
            if (castMi == null)
                return false;

            var qTyped = castMi.MakeGenericMethod(linkEntity.ClrType).Invoke(null, new object[] { q0 }) as System.Linq.IQueryable;
            if (qTyped == null)
                return false;

            var p = System.Linq.Expressions.Expression.Parameter(linkEntity.ClrType, "x");
            var left = MakeIntPropEquals(p, "CustomerId", customerId);
            var right = MakeIntPropEquals(p, "UserId", userId);
            var body = System.Linq.Expressions.Expression.AndAlso(left, right);

            var lambda = System.Linq.Expressions.Expression.Lambda(
                typeof(Func<,>).MakeGenericType(linkEntity.ClrType, typeof(bool)),
                body,
                p);

            var anyMi = typeof(System.Linq.Queryable).GetMethods()
                .FirstOrDefault(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);
            if (anyMi == null)
                return false;

            var res = anyMi.MakeGenericMethod(linkEntity.ClrType).Invoke(null, new object[] { qTyped, lambda });
            if (res is bool b)
                return b;

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks on DbContext for a non-generic Set overload taking a Type and calls it; otherwise the
    /// generic parameterless Set is closed over the type and called. When neither exists, null is
    /// returned and callers give up.
    /// </summary>
    private static object? InvokeDbSetByType(Microsoft.EntityFrameworkCore.DbContext db, Type entityClrType)
    {
        try
        {
            if (db == null || entityClrType == null)
                return null;

            var setMi = typeof(Microsoft.EntityFrameworkCore.DbContext).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m =>
                    m.Name == "Set" &&
                    !m.IsGenericMethod &&
                    m.GetParameters().Length == 1 &&
                    m.GetParameters()[0].ParameterType == typeof(Type));

            if (setMi == null)
            {
                var genericSetMi = typeof(Microsoft.EntityFrameworkCore.DbContext).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m =>
                        m.Name == "Set" &&
                        m.IsGenericMethodDefinition &&
                        m.GetParameters().Length == 0);

                if (genericSetMi == null)
                    return null;

                return genericSetMi.MakeGenericMethod(entityClrType).Invoke(db, null);
            }

            return setMi.Invoke(db, new object[] { entityClrType });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds (int)(EF.Property&lt;int?&gt;(x, propName) ?? 0) == value. Reading the column as int?
    /// lets the same expression serve both nullable and non-nullable int columns; a null column
    /// becomes 0 and so never equals the positive ids this is used with.
    /// </summary>
    private static System.Linq.Expressions.Expression MakeIntPropEquals(System.Linq.Expressions.ParameterExpression param, string propName, int value)
    {
        var efMi = typeof(Microsoft.EntityFrameworkCore.EF).GetMethods(BindingFlags.Static | BindingFlags.Public)
            .First(m => m.Name == "Property" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
            .MakeGenericMethod(typeof(int?));

        var propCall = System.Linq.Expressions.Expression.Call(efMi, param, System.Linq.Expressions.Expression.Constant(propName));
        var zero = System.Linq.Expressions.Expression.Constant(0, typeof(int?));
        var coalesce = System.Linq.Expressions.Expression.Coalesce(propCall, zero);
        var toInt = System.Linq.Expressions.Expression.Convert(coalesce, typeof(int));
        var cnst = System.Linq.Expressions.Expression.Constant(value, typeof(int));
        return System.Linq.Expressions.Expression.Equal(toInt, cnst);
    }

    /// <summary>
    /// Admin-like means one of: the context has IsSystem, IsAdmin or CanEditAll set to true; a
    /// HasRole(string) method accepts one of the admin role names, each tried in two spellings; or
    /// a HasAny(string[]) method reports one of the listed broad permissions. A probe whose member
    /// is missing returns false.
    /// </summary>
    private static bool IsAdminLike(object? ctx)
    {
        try
        {
            if (ctx == null)
                return false;

            var isSystem = TryGetBoolProperty(ctx, "IsSystem") ?? false;
            var isAdmin = TryGetBoolProperty(ctx, "IsAdmin") ?? false;
            var canEditAll = TryGetBoolProperty(ctx, "CanEditAll") ?? false;

            if (isSystem || isAdmin || canEditAll)
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "sysadmin"))
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "SysAdmin"))
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "admin"))
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Admin"))
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "administrator"))
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Administrator"))
                return true;

            if (TryInvokeBoolMethodWithStringArray(ctx, "HasAny",
                "Customers.ViewAll",
                "Customers.Manage",
                "LegalCases.ViewAll",
                "LegalCases.Manage",
                "LegalCases.EditAll"))
            {
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts as team-lead-like when IsTeamLead is true or HasRole accepts one of the manager
    /// names, including the value of AuthContext.RoleKeys.TeamManager when that constant exists.
    /// </summary>
    private static bool IsTeamLike(object? ctx)
    {
        try
        {
            if (ctx == null)
                return false;

            var isTeamLead = TryGetBoolProperty(ctx, "IsTeamLead") ?? false;
            if (isTeamLead)
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "team_manager"))
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "TeamManager"))
                return true;

            if (TryInvokeBoolMethodWithString(ctx, "HasRole", "manager"))
                return true;

            try
            {
                var cand = TryGetStringStaticField(typeof(IxreNor.Infrastructure.Auth.AuthContext), "RoleKeys.TeamManager");
                if (!string.IsNullOrWhiteSpace(cand) && TryInvokeBoolMethodWithString(ctx, "HasRole", cand))
                    return true;
            }
            catch
            {
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the context's MyTeamMemberIds is a sequence of ints containing ownerId; a missing
    /// property or a value of another type gives false.
    /// </summary>
    private static bool IsOwnerInMyTeam(object? ctx, int ownerId)
    {
        try
        {
            if (ctx == null)
                return false;

            if (ownerId <= 0)
                return false;

            var prop = ctx.GetType().GetProperty("MyTeamMemberIds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop == null)
                return false;

            var members = prop.GetValue(ctx) as IEnumerable<int>;
            if (members != null)
            {
                foreach (var x in members)
                {
                    if (x == ownerId)
                        return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a path of exactly one nested type and one static field; for example,
    /// "RoleKeys.TeamManager" reads the static field TeamManager of the nested type RoleKeys. Any
    /// other shape, or a non-string value, gives null.
    /// </summary>
    private static string? TryGetStringStaticField(Type type, string fullFieldPath)
    {
        try
        {
            var parts = fullFieldPath.Split('.');
            if (parts.Length != 2)
                return null;

            var typeName = parts[0];
            var fieldName = parts[1];

            var nested = type.GetNestedType(typeName, BindingFlags.Public | BindingFlags.NonPublic);
            if (nested == null)
                return null;

            var f = nested.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (f == null)
                return null;

            return f.GetValue(null) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a method with exactly one string parameter; overloads sharing the name make
    /// GetMethod throw, which is reported as false.
    /// </summary>
    private static bool TryInvokeBoolMethodWithString(object obj, string methodName, string arg)
    {
        try
        {
            var mi = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (mi == null)
                return false;

            var ps = mi.GetParameters();
            if (ps.Length != 1 || ps[0].ParameterType != typeof(string))
                return false;

            var res = mi.Invoke(obj, new object[] { arg });
            if (res is bool b)
                return b;

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks the overload whose only parameter is string[], which is how a params string[] method
    /// appears to reflection, and passes args as that single array.
    /// </summary>
    private static bool TryInvokeBoolMethodWithStringArray(object obj, string methodName, params string[] args)
    {
        try
        {
            if (obj == null)
                return false;

            if (string.IsNullOrWhiteSpace(methodName))
                return false;

            var mi = obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x =>
                {
                    if (!string.Equals(x.Name, methodName, StringComparison.Ordinal))
                        return false;

                    var ps = x.GetParameters();
                    return ps.Length == 1 && ps[0].ParameterType == typeof(string[]);
                });

            if (mi == null)
                return false;

            var res = mi.Invoke(obj, new object[] { args });
            if (res is bool b)
                return b;

            return false;
        }
        catch
        {
            return false;
        }
    }

    private void TryWireCalendarClicksOnce()
    {
        if (_didWireCalendarClicks)
            return;

        _didWireCalendarClicks = true;
    }

    private void OnPickFiledOnGregorianClicked(object sender, RoutedEventArgs e) => PickFiledOnGregorian();
    private void OnPickFiledOnHijriClicked(object sender, RoutedEventArgs e) => PickFiledOnHijri();

    private void OnPickAppealDeadlineGregorianClicked(object sender, RoutedEventArgs e) => PickAppealDeadlineGregorian();
    private void OnPickAppealDeadlineHijriClicked(object sender, RoutedEventArgs e) => PickAppealDeadlineHijri();

    private void OnPickCassationDeadlineGregorianClicked(object sender, RoutedEventArgs e) => PickCassationDeadlineGregorian();
    private void OnPickCassationDeadlineHijriClicked(object sender, RoutedEventArgs e) => PickCassationDeadlineHijri();

    /// <summary>
    /// Seeds the picker from the current filing text, trying the fixed yyyy-MM-dd form before the
    /// current culture's parse, and otherwise from today. A picked date is written both as yyyy-MM-dd
    /// text and as its Hijri display.
    /// </summary>
    private void PickFiledOnGregorian()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null) return;

            var initial = DateTime.Today;

            if (!string.IsNullOrWhiteSpace(vm.FiledOnText))
            {
                var raw = vm.FiledOnText.Trim();
                if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                    initial = exact.Date;
                else if (DateTime.TryParse(raw, out var parsed))
                    initial = parsed.Date;
            }

            var picked = PromptForGregorianDate("اختيار تاريخ رفع القضية (ميلادي)", DateOnly.FromDateTime(initial));
            if (picked == null) return;

            var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
            vm.FiledOnText = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            vm.FiledOnHijriDisplay = ToHijriString(dt);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The Hijri display is preferred as the starting point, then the Gregorian text. Both filing
    /// fields are rewritten from the picked date.
    /// </summary>
    private void PickFiledOnHijri()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null) return;

            var initial = DateTime.Today;

            if (!string.IsNullOrWhiteSpace(vm.FiledOnHijriDisplay) && TryParseHijri(vm.FiledOnHijriDisplay, out var parsedHijri))
                initial = parsedHijri;
            else if (!string.IsNullOrWhiteSpace(vm.FiledOnText) && DateTime.TryParseExact(vm.FiledOnText.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                initial = exact;
            else if (!string.IsNullOrWhiteSpace(vm.FiledOnText) && DateTime.TryParse(vm.FiledOnText, out var parsed))
                initial = parsed;

            var picked = PromptForHijriDateWithCalendar("اختيار التاريخ الهجري لرفع القضية", DateOnly.FromDateTime(initial));
            if (picked == null) return;

            var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
            vm.FiledOnText = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            vm.FiledOnHijriDisplay = ToHijriString(dt);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For the appeal deadline, the fixed yyyy-MM-dd form is tried before culture parsing, and the
    /// Hijri display is used only when the Gregorian text is blank. Only AppealDeadlineText is
    /// written; the Hijri display field stays as it was.
    /// </summary>
    private void PickAppealDeadlineGregorian()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null) return;

            var initial = DateTime.Today;

            if (!string.IsNullOrWhiteSpace(vm.AppealDeadlineText))
            {
                var raw = vm.AppealDeadlineText.Trim();
                if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                    initial = exact.Date;
                else if (DateTime.TryParse(raw, out var parsed))
                    initial = parsed.Date;
            }
            else if (!string.IsNullOrWhiteSpace(vm.AppealDeadlineHijriDisplay) && TryParseHijri(vm.AppealDeadlineHijriDisplay, out var parsedHijri))
            {
                initial = parsedHijri.Date;
            }

            var picked = PromptForGregorianDate("اختيار تاريخ نهاية مهلة الاعتراض (ميلادي)", DateOnly.FromDateTime(initial));
            if (picked == null) return;

            var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
            vm.AppealDeadlineText = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Mirrors the Gregorian picker: the Hijri display is tried first, then the Gregorian text, and
    /// only AppealDeadlineHijriDisplay is written.
    /// </summary>
    private void PickAppealDeadlineHijri()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null) return;

            var initial = DateTime.Today;

            if (!string.IsNullOrWhiteSpace(vm.AppealDeadlineHijriDisplay) && TryParseHijri(vm.AppealDeadlineHijriDisplay, out var parsedHijri))
            {
                initial = parsedHijri.Date;
            }
            else if (!string.IsNullOrWhiteSpace(vm.AppealDeadlineText))
            {
                var raw = vm.AppealDeadlineText.Trim();
                if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                    initial = exact.Date;
                else if (DateTime.TryParse(raw, out var parsed))
                    initial = parsed.Date;
            }

            var picked = PromptForHijriDateWithCalendar("اختيار تاريخ نهاية مهلة الاعتراض (هجري)", DateOnly.FromDateTime(initial));
            if (picked == null) return;

            var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
            vm.AppealDeadlineHijriDisplay = ToHijriString(dt);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same seeding and output rules as the appeal picker, applied to the cassation deadline
    /// fields.
    /// </summary>
    private void PickCassationDeadlineGregorian()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null) return;

            var initial = DateTime.Today;

            if (!string.IsNullOrWhiteSpace(vm.CassationDeadlineText))
            {
                var raw = vm.CassationDeadlineText.Trim();
                if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                    initial = exact.Date;
                else if (DateTime.TryParse(raw, out var parsed))
                    initial = parsed.Date;
            }
            else if (!string.IsNullOrWhiteSpace(vm.CassationDeadlineHijriDisplay) && TryParseHijri(vm.CassationDeadlineHijriDisplay, out var parsedHijri))
            {
                initial = parsedHijri.Date;
            }

            var picked = PromptForGregorianDate("اختيار تاريخ نهاية مهلة الطعن (ميلادي)", DateOnly.FromDateTime(initial));
            if (picked == null) return;

            var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
            vm.CassationDeadlineText = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same rules as the Hijri appeal picker, applied to the cassation deadline fields.
    /// </summary>
    private void PickCassationDeadlineHijri()
    {
        try
        {
            var vm = ViewModel;
            if (vm == null) return;

            var initial = DateTime.Today;

            if (!string.IsNullOrWhiteSpace(vm.CassationDeadlineHijriDisplay) && TryParseHijri(vm.CassationDeadlineHijriDisplay, out var parsedHijri))
            {
                initial = parsedHijri.Date;
            }
            else if (!string.IsNullOrWhiteSpace(vm.CassationDeadlineText))
            {
                var raw = vm.CassationDeadlineText.Trim();
                if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                    initial = exact.Date;
                else if (DateTime.TryParse(raw, out var parsed))
                    initial = parsed.Date;
            }

            var picked = PromptForHijriDateWithCalendar("اختيار تاريخ نهاية مهلة الطعن (هجري)", DateOnly.FromDateTime(initial));
            if (picked == null) return;

            var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
            vm.CassationDeadlineHijriDisplay = ToHijriString(dt);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a small right-to-left modal dialog in code around a DatePicker and returns the chosen
    /// day, or null on cancel or close. The picker itself is left-to-right with an en-US language,
    /// so its date text uses en-US formatting.
    /// </summary>
    private DateOnly? PromptForGregorianDate(string title, DateOnly initial)
    {
        var win = new Window
        {
            Title = title,
            Width = 320,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(this),
            FlowDirection = FlowDirection.RightToLeft
        };

        var root = new Grid { Margin = new Thickness(12) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var lbl = new TextBlock { Text = "اختر التاريخ:", Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(lbl, 0);

        var dp = new DatePicker
        {
            SelectedDate = initial.ToDateTime(TimeOnly.MinValue),
            DisplayDate = initial.ToDateTime(TimeOnly.MinValue),
            Width = 200,
            Language = XmlLanguage.GetLanguage("en-US"),
            FlowDirection = FlowDirection.LeftToRight
        };
        Grid.SetRow(dp, 1);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var ok = new Button { Content = "تأكيد", MinWidth = 80, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
        var cancel = new Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };

        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        Grid.SetRow(buttons, 2);

        // Confirm does nothing while the picker is empty, so a true result always comes with a
        // date.
        ok.Click += (_, __) =>
        {
            if (dp.SelectedDate != null)
            {
                win.DialogResult = true;
                win.Close();
            }
        };

        cancel.Click += (_, __) =>
        {
            win.DialogResult = false;
            win.Close();
        };

        root.Children.Add(lbl);
        root.Children.Add(dp);
        root.Children.Add(buttons);

        win.Content = root;

        var result = win.ShowDialog();
        if (result == true && dp.SelectedDate != null)
        {
            return DateOnly.FromDateTime(dp.SelectedDate.Value);
        }

        return null;
    }

    /// <summary>
    /// Modal Hijri picker on the Um al-Qura calendar, with day, month and year combo boxes and a
    /// live preview of the Gregorian equivalent. The initial date is split into Hijri parts, and
    /// today is used instead if it lies outside the calendar's supported range. Returns the
    /// Gregorian date of the picked Hijri day, or null on cancel or when the combination does not
    /// exist in the calendar.
    /// </summary>
    private DateOnly? PromptForHijriDateWithCalendar(string title, DateOnly initial)
    {
        var umAlQura = new UmAlQuraCalendar();

        int initialYear;
        int initialMonth;
        int initialDay;

        try
        {
            var initialDt = initial.ToDateTime(TimeOnly.MinValue);
            initialYear = umAlQura.GetYear(initialDt);
            initialMonth = umAlQura.GetMonth(initialDt);
            initialDay = umAlQura.GetDayOfMonth(initialDt);
        }
        catch
        {
            var fallback = DateTime.Today;
            initialYear = umAlQura.GetYear(fallback);
            initialMonth = umAlQura.GetMonth(fallback);
            initialDay = umAlQura.GetDayOfMonth(fallback);
        }

        var win = new Window
        {
            Title = title,
            Width = 440,
            Height = 260,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(this),
            FlowDirection = FlowDirection.RightToLeft
        };

        var root = new Grid { Margin = new Thickness(12) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var lbl = new TextBlock
        {
            Text = "اختر التاريخ الهجري:",
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(lbl, 0);

        var picker = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        picker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        picker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        picker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
        picker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        picker.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        picker.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        picker.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(picker, 1);

        var txtDay = new TextBlock { Text = "اليوم", Margin = new Thickness(0, 0, 0, 4) };
        var txtMonth = new TextBlock { Text = "الشهر الهجري", Margin = new Thickness(0, 0, 0, 4) };
        var txtYear = new TextBlock { Text = "السنة", Margin = new Thickness(0, 0, 0, 4) };

        Grid.SetColumn(txtMonth, 2);
        Grid.SetColumn(txtYear, 4);

        picker.Children.Add(txtDay);
        picker.Children.Add(txtMonth);
        picker.Children.Add(txtYear);

        var dayBox = new ComboBox { Height = 34 };
        Grid.SetRow(dayBox, 1);
        picker.Children.Add(dayBox);

        var monthBox = new ComboBox
        {
            Height = 34,
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
            ItemsSource = Enumerable.Range(1, 12).Select(m => new KeyValuePair<int, string>(m, GetHijriMonthName(m))).ToList()
        };
        Grid.SetRow(monthBox, 1);
        Grid.SetColumn(monthBox, 2);
        picker.Children.Add(monthBox);

        // Years run from 10 before to 10 after the initial year, 21 in all; for example, 1445
        // gives 1435 through 1455.
        var yearBox = new ComboBox
        {
            Height = 34,
            ItemsSource = Enumerable.Range(initialYear - 10, 21).ToList()
        };
        Grid.SetRow(yearBox, 1);
        Grid.SetColumn(yearBox, 4);
        picker.Children.Add(yearBox);

        var hijriText = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 8),
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        };
        Grid.SetRow(hijriText, 2);

        // The handlers are attached before the initial selections below, so setting those
        // selections already fills the day list and preview; the local functions they call are
        // declared further down.
        monthBox.SelectionChanged += (_, __) =>
        {
            RefreshDays();
            UpdateHijriPreview();
        };

        yearBox.SelectionChanged += (_, __) =>
        {
            RefreshDays();
            UpdateHijriPreview();
        };

        dayBox.SelectionChanged += (_, __) => UpdateHijriPreview();

        // Month first, then year, then the day list: RefreshDays reads both month and year to size
        // the day list before the initial day can be selected.
        monthBox.SelectedValue = initialMonth;
        yearBox.SelectedItem = initialYear;
        RefreshDays();
        dayBox.SelectedItem = initialDay;
        UpdateHijriPreview();

        // Rebuilds the day list for the chosen month and year and keeps the day in range. Example:
        // with day 30 selected, choosing a month with 29 days makes the day 29. If the calendar
        // rejects the year and month, 30 days are offered.
        void RefreshDays()
        {
            int selectedYear = GetSelectedInt(yearBox, initialYear);
            int selectedMonth = GetSelectedInt(monthBox, initialMonth);

            int daysInMonth;
            try
            {
                daysInMonth = umAlQura.GetDaysInMonth(selectedYear, selectedMonth);
            }
            catch
            {
                daysInMonth = 30;
            }

            int currentDay = GetSelectedInt(dayBox, initialDay);

            dayBox.ItemsSource = Enumerable.Range(1, daysInMonth).ToList();

            dayBox.SelectedItem = Math.Min(Math.Max(currentDay, 1), daysInMonth);
        }

        void UpdateHijriPreview()
        {
            int selectedYear = GetSelectedInt(yearBox, initialYear);
            int selectedMonth = GetSelectedInt(monthBox, initialMonth);
            int selectedDay = GetSelectedInt(dayBox, initialDay);

            try
            {
                // ToDateTime throws for a day the month lacks or a year out of range; the preview
                // is then blanked.
                var dt = umAlQura.ToDateTime(selectedYear, selectedMonth, selectedDay, 0, 0, 0, 0);
                hijriText.Text = $"{selectedDay:00} {GetHijriMonthName(selectedMonth)} {selectedYear:0000} هـ  |  ميلادي: {dt:yyyy-MM-dd}";
            }
            catch
            {
                hijriText.Text = string.Empty;
            }
        }

        // The month box yields its Key through SelectedValue, while the day and year boxes hold
        // plain ints as items. With nothing selected, the fallback initial value is used.
        static int GetSelectedInt(ComboBox box, int fallback)
        {
            if (box.SelectedValue is int v1) return v1;
            if (box.SelectedItem is int v2) return v2;
            return fallback;
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var ok = new Button { Content = "تأكيد", MinWidth = 80, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
        var cancel = new Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };

        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        Grid.SetRow(buttons, 3);

        // Unlike the Gregorian dialog, confirm always closes; an invalid combination is caught
        // below and returned as null.
        ok.Click += (_, __) =>
        {
            win.DialogResult = true;
            win.Close();
        };

        cancel.Click += (_, __) =>
        {
            win.DialogResult = false;
            win.Close();
        };

        root.Children.Add(lbl);
        root.Children.Add(picker);
        root.Children.Add(hijriText);
        root.Children.Add(buttons);

        win.Content = root;

        var result = win.ShowDialog();
        if (result == true)
        {
            int selectedYear = GetSelectedInt(yearBox, initialYear);
            int selectedMonth = GetSelectedInt(monthBox, initialMonth);
            int selectedDay = GetSelectedInt(dayBox, initialDay);

            try
            {
                var gregorian = umAlQura.ToDateTime(selectedYear, selectedMonth, selectedDay, 0, 0, 0, 0);
                return DateOnly.FromDateTime(gregorian);
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Formats as a two-digit day, the Arabic month name, a four-digit year and the Hijri suffix;
    /// day 5 of month 9 in 1445 gives 05, the ninth month's name and 1445. TryParseHijriComponents
    /// reads this form back through its month-name branch. Throws for dates outside the Um al-Qura
    /// range.
    /// </summary>
    private static string ToHijriString(DateTime gregorian)
    {
        var cal = new UmAlQuraCalendar();
        var hy = cal.GetYear(gregorian);
        var hm = cal.GetMonth(gregorian);
        var hd = cal.GetDayOfMonth(gregorian);

        return $"{hd:00} {GetHijriMonthName(hm)} {hy:0000} هـ";
    }

    /// <summary>
    /// Parses with TryParseHijriComponents and converts with Um al-Qura. A day the month lacks
    /// makes ToDateTime throw, which gives false.
    /// </summary>
    private static bool TryParseHijri(string hijriText, out DateTime gregorian)
    {
        gregorian = default;

        if (string.IsNullOrWhiteSpace(hijriText))
            return false;

        try
        {
            if (TryParseHijriComponents(hijriText, out int hy, out int hm, out int hd))
            {
                var cal = new UmAlQuraCalendar();
                gregorian = cal.ToDateTime(hy, hm, hd, 0, 0, 0, 0);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Accepts Arabic-Indic or Western digits, separated by slash, backslash, hyphen, dot, comma or
    /// spaces. Three numbers are read year-first when the first exceeds 1200 (1445/09/15 gives year
    /// 1445, month 9, day 15), or day-first when the third does (15-09-1445). Otherwise a Hijri
    /// month name must appear: it gives the month, the first number over 1200 gives the year, and
    /// the first other number from 1 to 30 gives the day. Range checks here only bound month to
    /// 1–12 and day to 1–30.
    /// </summary>
    private static bool TryParseHijriComponents(string text, out int year, out int month, out int day)
    {
        year = month = day = 0;

        var normalized = NormalizeDigits(text);
        // Normalising removes letter-form differences between the text and the month names, and
        // the Hijri suffix words are blanked so they do not affect splitting.
        var clean = NormalizeArabicText(normalized)
            .Replace("هجري", " ")
            .Replace("هـ", " ");

        var numericParts = clean
            .Replace('/', ' ')
            .Replace('\\', ' ')
            .Replace('-', ' ')
            .Replace('.', ' ')
            .Replace(',', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .Select(x => int.Parse(x, CultureInfo.InvariantCulture))
            .ToList();

        if (numericParts.Count >= 3)
        {
            if (numericParts[0] > 1200)
            {
                year = numericParts[0];
                month = numericParts[1];
                day = numericParts[2];
                return month is >= 1 and <= 12 && day is >= 1 and <= 30;
            }

            if (numericParts[2] > 1200)
            {
                day = numericParts[0];
                month = numericParts[1];
                year = numericParts[2];
                return month is >= 1 and <= 12 && day is >= 1 and <= 30;
            }
        }

        // Months are tried from 1 to 12, and the first whose normalised name occurs in the text
        // wins.
        for (int m = 1; m <= 12; m++)
        {
            var normalizedMonthName = NormalizeArabicText(GetHijriMonthName(m));
            if (!clean.Contains(normalizedMonthName, StringComparison.Ordinal))
                continue;

            month = m;

            if (numericParts.Count < 2)
                return false;

            // A 0 from FirstOrDefault means no candidate; the day must also differ from the year
            // candidate.
            var yearCandidate = numericParts.FirstOrDefault(x => x > 1200);
            var dayCandidate = numericParts.FirstOrDefault(x => x is >= 1 and <= 30 && x != yearCandidate);

            if (yearCandidate > 0 && dayCandidate > 0)
            {
                year = yearCandidate;
                day = dayCandidate;
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Maps Arabic-Indic (U+0660–U+0669) and Extended Arabic-Indic (U+06F0–U+06F9) digits to ASCII
    /// digits, so int.Parse with the invariant culture can read them; other characters pass through
    /// unchanged.
    /// </summary>
    private static string NormalizeDigits(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var chars = text.ToCharArray();

        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = chars[i] switch
            {
                '٠' or '۰' => '0',
                '١' or '۱' => '1',
                '٢' or '۲' => '2',
                '٣' or '۳' => '3',
                '٤' or '۴' => '4',
                '٥' or '۵' => '5',
                '٦' or '۶' => '6',
                '٧' or '۷' => '7',
                '٨' or '۸' => '8',
                '٩' or '۹' => '9',
                _ => chars[i]
            };
        }

        return new string(chars);
    }

    /// <summary>
    /// Folds common Arabic spelling variants: the hamza and madda forms of alef become bare alef,
    /// alef maqsura becomes ya and ta marbuta becomes ha, so month names match however they were
    /// typed.
    /// </summary>
    private static string NormalizeArabicText(string text)
    {
        return (text ?? string.Empty)
            .Trim()
            .Replace('أ', 'ا')
            .Replace('إ', 'ا')
            .Replace('آ', 'ا')
            .Replace('ى', 'ي')
            .Replace('ة', 'ه');
    }

    /// <summary>
    /// Months 1 to 12 in Hijri order; any other number is returned as its invariant digits.
    /// </summary>
    private static string GetHijriMonthName(int month) =>
        month switch
        {
            1 => "محرم",
            2 => "صفر",
            3 => "ربيع الأول",
            4 => "ربيع الآخر",
            5 => "جمادى الأولى",
            6 => "جمادى الآخرة",
            7 => "رجب",
            8 => "شعبان",
            9 => "رمضان",
            10 => "شوال",
            11 => "ذو القعدة",
            12 => "ذو الحجة",
            _ => month.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Picks the city lookup entity: an exact CitiesCourts CLR or table name anywhere in the model
    /// wins; otherwise the first entity whose CLR name contains city, ignoring case. Returns null
    /// when neither exists.
    /// </summary>
    private static Microsoft.EntityFrameworkCore.Metadata.IEntityType? FindCitiesEntityType(IxreNor.Infrastructure.AppDbContext db)
    {
        try
        {
            foreach (var et in db.Model.GetEntityTypes())
            {
                try
                {
                    var clrName = et.ClrType?.Name ?? string.Empty;
                    // GetTableName comes from the relational provider extensions; a throw for one
                    // entity skips only that entity.
                    var tbl = Microsoft.EntityFrameworkCore.RelationalEntityTypeExtensions.GetTableName(et) ?? string.Empty;

                    if (string.Equals(clrName, "CitiesCourts", StringComparison.OrdinalIgnoreCase))
                        return et;

                    if (string.Equals(tbl, "CitiesCourts", StringComparison.OrdinalIgnoreCase))
                        return et;
                }
                catch
                {
                }
            }

            foreach (var et in db.Model.GetEntityTypes())
            {
                try
                {
                    var clrName = et.ClrType?.Name ?? string.Empty;
                    if (clrName.IndexOf("city", StringComparison.OrdinalIgnoreCase) >= 0)
                        return et;
                }
                catch
                {
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same rules as TryGetIntProperty: an int, or a long that fits; overflow and other types give
    /// null.
    /// </summary>
    private static int? TryReadIntProp(object obj, string propName)
    {
        try
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null) return null;

            var v = p.GetValue(obj);
            if (v == null) return null;

            if (v is int i) return i;
            if (v is long l) return checked((int)l);

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A string is returned as is; any other value goes through Convert.ToString with the invariant
    /// culture, and a null value becomes an empty string.
    /// </summary>
    private static string? TryReadStringProp(object obj, string propName)
    {
        try
        {
            var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null) return null;

            var v = p.GetValue(obj);

            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same type rules as TrySetVmIntProperty, applied to the host.
    /// </summary>
    private static bool TrySetHostIntState(object hostObj, string propName, int value)
    {
        try
        {
            var p = hostObj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null || !p.CanWrite)
                return false;

            var t = p.PropertyType;

            if (t == typeof(int))
            {
                p.SetValue(hostObj, value);
                return true;
            }

            if (t == typeof(int?))
            {
                p.SetValue(hostObj, (int?)value);
                return true;
            }

            if (t == typeof(long))
            {
                p.SetValue(hostObj, (long)value);
                return true;
            }

            if (t == typeof(long?))
            {
                p.SetValue(hostObj, (long?)value);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets any value; a value of the wrong type makes SetValue throw, which gives false.
    /// </summary>
    private static bool TrySetHostProperty(object hostObj, string propName, object? value)
    {
        try
        {
            var p = hostObj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null || !p.CanWrite)
                return false;

            p.SetValue(hostObj, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the command with the given parameter if it can execute, otherwise with null if that can
    /// execute.
    /// </summary>
    private static bool TryExecuteHostCommand(object hostObj, string commandName, object? parameter = null)
    {
        try
        {
            var p = hostObj.GetType().GetProperty(commandName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
                return false;

            var cmd = p.GetValue(hostObj) as ICommand;
            if (cmd == null)
                return false;

            if (cmd.CanExecute(parameter))
            {
                cmd.Execute(parameter);
                return true;
            }

            if (cmd.CanExecute(null))
            {
                cmd.Execute(null);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Refreshes the host's list. The first listed method that exists and takes either one bool
    /// (passed true) or no arguments is invoked, and awaited if it returns a task; once one runs,
    /// later names are not tried. Without such a method, the first executable search, refresh or
    /// reload command runs. An overloaded name makes GetMethod throw, and that name is skipped.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> TryRunHostSearchAsync(object hostObj)
    {
        try
        {
            var names = new[]
            {
                "RunSearchAsync",
                "SearchAsync",
                "LoadAsync",
                "RefreshAsync",
                "ReloadAsync"
            };

            foreach (var n in names)
            {
                try
                {
                    var mi = hostObj.GetType().GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi == null)
                        continue;

                    var ps = mi.GetParameters();

                    if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                    {
                        var resTrue = mi.Invoke(hostObj, new object[] { true });
                        if (resTrue is System.Threading.Tasks.Task tTrue)
                            await tTrue;
                        return true;
                    }

                    if (ps.Length == 0)
                    {
                        var res = mi.Invoke(hostObj, Array.Empty<object?>());
                        if (res is System.Threading.Tasks.Task t)
                            await t;
                        return true;
                    }
                }
                catch
                {
                }
            }

            var cmdNames = new[]
            {
                "SearchCommand",
                "RefreshCommand",
                "ReloadCommand"
            };

            foreach (var cn in cmdNames)
            {
                try
                {
                    var p = hostObj.GetType().GetProperty(cn, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p == null) continue;

                    var cmd = p.GetValue(hostObj) as ICommand;
                    if (cmd == null) continue;

                    if (cmd.CanExecute(null))
                    {
                        cmd.Execute(null);
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the host out of edit mode and returns to the cases list. Host flags are cleared first,
    /// so the next read by TryGetHostEditRequest sees a new-case request. The list is refreshed
    /// next, then navigation goes through BackToCasesListCommand or the first of three method names
    /// that exists.
    /// </summary>
    private async System.Threading.Tasks.Task NavigateBackToCasesListAndRefreshAsync()
    {
        try
        {
            var hostObj = FindHostDataContext(this);
            if (hostObj == null)
                return;

            try
            {
                TrySetHostProperty(hostObj, "IsCaseEditMode", false);
                TrySetHostProperty(hostObj, "IsEditMode", false);
                TrySetHostProperty(hostObj, "IsEditingCase", false);
                TrySetHostProperty(hostObj, "IsEditing", false);

                // Each id is set to null and then to 0. Null fails on a plain int and is ignored,
                // and the second write sets 0, so both int and nullable ids end at 0.
                try { TrySetHostProperty(hostObj, "EditCaseId", null); } catch { }
                try { TrySetHostIntState(hostObj, "EditCaseId", 0); } catch { }

                try { TrySetHostProperty(hostObj, "EditingCaseId", null); } catch { }
                try { TrySetHostIntState(hostObj, "EditingCaseId", 0); } catch { }

                try { TrySetHostProperty(hostObj, "CurrentCaseId", null); } catch { }
                try { TrySetHostIntState(hostObj, "CurrentCaseId", 0); } catch { }
            }
            catch
            {
            }

            try
            {
                // The refresh runs before navigation, so the list is current when shown.
                await TryRunHostSearchAsync(hostObj);
            }
            catch
            {
            }

            try
            {
                if (TryExecuteHostCommand(hostObj, "BackToCasesListCommand", null))
                    return;
            }
            catch
            {
            }

            try
            {
                if (TryInvokeVmMethodNoArgs(hostObj, "BackToCasesList"))
                    return;

                if (TryInvokeVmMethodNoArgs(hostObj, "ShowCasesList"))
                    return;

                if (TryInvokeVmMethodNoArgs(hostObj, "NavigateToCasesList"))
                    return;
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Save is refused outright when DetermineCanEditForCurrentUser says no. Otherwise SaveCommand
    /// runs if it can execute; failing that, a parameterless SaveAsync or Save is started without
    /// waiting.
    /// </summary>
    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureViewModel();

            var vm = ViewModel;
            if (vm == null)
                return;

            if (!DetermineCanEditForCurrentUser(vm))
                return;

            try
            {
                if (vm.SaveCommand != null && vm.SaveCommand.CanExecute(null))
                {
                    vm.SaveCommand.Execute(null);
                    return;
                }
            }
            catch
            {
            }

            try
            {
                if (TryInvokeVmMethodNoArgs(vm, "SaveAsync"))
                    return;

                if (TryInvokeVmMethodNoArgs(vm, "Save"))
                    return;

                // Last resort for a SaveAsync or Save taking one integer: it is called with 0 in
                // the parameter's type. A returned task counts as success, and a non-task result
                // counts only when it is null, as with a void method.
                static bool awaitableIntFallback(object vmObj, string methodName)
                {
                    try
                    {
                        var mi = vmObj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (mi == null)
                            return false;

                        var ps = mi.GetParameters();
                        if (ps.Length != 1)
                            return false;

                        var t = ps[0].ParameterType;
                        if (t != typeof(int) && t != typeof(int?) && t != typeof(long) && t != typeof(long?))
                            return false;

                        object? arg = t == typeof(int) ? (object)0
                            : t == typeof(int?) ? (object?)0
                            : t == typeof(long) ? (object)0L
                            : (object?)0L;

                        var res = mi.Invoke(vmObj, new object?[] { arg });
                        var task = res as System.Threading.Tasks.Task;
                        if (task != null)
                        {
                            _ = task.ContinueWith(_ => { }, System.Threading.Tasks.TaskScheduler.Default);
                            return true;
                        }

                        return res == null;
                    }
                    catch
                    {
                        return false;
                    }
                }

                if (awaitableIntFallback(vm, "SaveAsync"))
                    return;

                if (awaitableIntFallback(vm, "Save"))
                    return;
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resets the wizard and returns to the list. The last applied request becomes (false, 0) and
    /// _didInitOnce is cleared, so the next load runs setup again and a repeated (false, 0) from
    /// the host is skipped unless a case is still showing. The form is cleared through the first of
    /// ClearForm, ResetForNewCase and Reset that exists. Edit flags and ids are then cleared and
    /// the lookups refreshed, so the power list is filtered as for a new case.
    /// </summary>
    private async void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureViewModel();

            var vm = ViewModel;

            try
            {
                _lastAppliedHostIsEditMode = false;
                _lastAppliedHostEditCaseId = 0;

                _pendingExternalEditCaseId = null;
                _didInitOnce = false;
            }
            catch
            {
            }

            try
            {
                if (vm != null)
                {
                    if (!TryInvokeVmMethodNoArgs(vm, "ClearForm"))
                    {
                        if (!TryInvokeVmMethodNoArgs(vm, "ResetForNewCase"))
                        {
                            TryInvokeVmMethodNoArgs(vm, "Reset");
                        }
                    }

                    TrySetVmBoolProperty(vm, "IsCaseEditMode", false);
                    TrySetVmBoolProperty(vm, "IsEditMode", false);
                    TrySetVmBoolProperty(vm, "IsEditing", false);
                    TrySetVmBoolProperty(vm, "IsEdit", false);

                    TrySetVmNullIntProperty(vm, "EditingLegalCaseId");
                    TrySetVmNullIntProperty(vm, "EditCaseId");
                    TrySetVmNullIntProperty(vm, "LegalCaseId");

                    try { EnsureValidPowersProviderWrapped(vm); } catch { }
                    try { vm.RefreshValidPowers(); } catch { }
                    try { vm.RefreshCities(); } catch { }
                }
            }
            catch
            {
            }

            try
            {
                await NavigateBackToCasesListAndRefreshAsync();
            }
            catch
            {
            }
        }
        catch
        {
        }
    }
}
