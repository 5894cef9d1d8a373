/*
 * Lists the COM interfaces the main view model exposes through WinRT interop: one entry pairing
 * the property-change notification interface ID with its vtable.
 */
namespace WinRT.Fenrania_AppVtableClasses;
internal sealed class Fenrania_App_ViewModels_MainViewModelWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
        return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
        {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                // The IID and vtable pointer come from the same ABI type, so a caller asking for
                // this interface gets the matching method table.
                IID = global::ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID,
                Vtable = global::ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr
            },
        };
    }
}
