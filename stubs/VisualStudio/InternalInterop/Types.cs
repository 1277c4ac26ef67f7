// Stand-in for types of Visual Studio's Microsoft.Internal.VisualStudio.Interop; Visual Studio's
// private services that they name are not offered here.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Internal.VisualStudio.Shell.Interop
{
    [Guid("7A4C28A5-2D5E-4C62-9C3E-1A0F6B1B2E01")]
    public interface SVsUnifiedSettingsManager { }

    [Guid("7A4C28A5-2D5E-4C62-9C3E-1A0F6B1B2E02")]
    public interface SVsUnifiedSettingsMetadata { }

    [Guid("7A4C28A5-2D5E-4C62-9C3E-1A0F6B1B2E03")]
    public interface SVsFeatureFlags { }

    [Guid("7A4C28A5-2D5E-4C62-9C3E-1A0F6B1B2E04")]
    public interface IVsFeatureFlags
    {
        bool IsFeatureEnabled(string name, bool defaultValue);
    }

    [Guid("7A4C28A5-2D5E-4C62-9C3E-1A0F6B1B2E05")]
    public interface IVsProfileLazyImportControl
    {
        void CompletePendingLazyImportsForLoadedPackages();
    }

    public delegate void UnderLockCallback(ContextStateInfo[] states);

    public struct ContextStateInfo
    {
        public bool State;
    }

    [Guid("7A4C28A5-2D5E-4C62-9C3E-1A0F6B1B2E06")]
    public interface IVsUIContextManagerPrivate
    {
        void InvokeCallbackUnderLock(Guid[] contexts, UnderLockCallback callback);
    }
}
