/*
 * Weak event manager for MainViewModel's PreviewViewModelChange, so listeners can subscribe
 * without the view model holding them alive. CurrentManager lazily creates and registers the one
 * manager for this type in the current WPF context. AddListener and RemoveListener route through
 * it. WPF calls StartListening when a source gets its first listener and StopListening when it has
 * none left, and those calls hook or unhook DeliverEvent, which passes the event to each live
 * listener.
 */
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;

namespace Brateria.Enterprise.Designer.Helper_Classes.WeakEventManagers;

public class ViewModelChangedEventManager : WeakEventManager
{
    public static ViewModelChangedEventManager CurrentManager
    {
        get
        {
            var managerType = typeof(ViewModelChangedEventManager);
            if (GetCurrentManager(managerType) is not ViewModelChangedEventManager manager)
            {
                manager = new ViewModelChangedEventManager();
                SetCurrentManager(managerType, manager);
            }

            return manager;
        }
    }

    public static void AddListener(MainViewModel source, IWeakEventListener listener)
    {
        CurrentManager.ProtectedAddListener(source, listener);
    }

    public static void RemoveListener(MainViewModel source, IWeakEventListener listener)
    {
        CurrentManager.ProtectedRemoveListener(source, listener);
    }

    protected override void StartListening(object source)
    {
        ((MainViewModel)source).PreviewViewModelChange += DeliverEvent;
    }

    protected override void StopListening(object source)
    {
        ((MainViewModel)source).PreviewViewModelChange -= DeliverEvent;
    }
}
