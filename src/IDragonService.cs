/*
 * Declares two COM interfaces of the engine's automation object so that managed code can call it
 * through interop. IDragonService hands out service objects, and one of them is typed as
 * IDgnMiscServices, whose single method launches a process. Both are dual interfaces identified by
 * their GUIDs, so member order and dispatch IDs must stay as declared.
 */
using System;
using System.Runtime.InteropServices;

namespace DNSSPServer
{
	#region DragonLink Interfaces
#pragma warning disable 1591 // suppress warnings about missing comments

    // Automation object for Dragon support functions.
	[ComImport]
    [Guid("5AFA0220-2C3C-4E57-A289-47D2A6A653B5"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDragonService
    {
        [DispId(1610743808)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetEnvironmentInfo();

        /// <summary>
        /// Returned as a plain object, since no managed interface is declared for it; callers must
        /// cast it or use late binding.
        /// </summary>
        [DispId(1610743809)]
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetProductServices();
        
        [DispId(1610743810)]
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetSchedulingServices();
        
        [DispId(1610743811)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDgnMiscServices GetMiscServices();
    }


    // Automation object for misc. Dragon services.
	[ComImport]
    [Guid("4C5620B9-BCA8-4E1B-A488-806278215189"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDgnMiscServices
    {

        /// <summary>
        /// Strings are passed as BSTRs and WaitForCompletion as a VARIANT_BOOL, and the result is
        /// an unsigned 32-bit value.
        /// </summary>
        [DispId(1610743808)]
        [return: MarshalAs(UnmanagedType.U4)]
        uint LaunchProcess([In, MarshalAs(UnmanagedType.BStr)]string ApplicationName, [In, MarshalAs(UnmanagedType.BStr)]string CommandLine, [In, MarshalAs(UnmanagedType.BStr)]string CurrentDirectory, [In, MarshalAs(UnmanagedType.VariantBool)]bool WaitForCompletion);

    }

#pragma warning restore 1591 // re-enable
	#endregion
}
