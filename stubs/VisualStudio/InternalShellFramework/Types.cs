// Stand-in for types of Visual Studio's Microsoft.Internal.VisualStudio.Shell.Framework: the
// unified settings that they describe do not exist here.
using System;
using System.Collections.Generic;

namespace Microsoft.Internal.VisualStudio.Services.UnifiedSettings
{
    public interface IUnifiedSettingsMetadata
    {
        IReadOnlyList<string> GetMonikersMatchingPatterns(IEnumerable<string> patterns);
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class UnifiedSettingsMonikerAttribute : Attribute
    {
        public string Moniker { get; set; }
        public bool IsLegacyValue { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class UnifiedSettingsAlternateAttribute : Attribute
    {
    }
}
