using System;
using System.Collections.Generic;
using LanteLin.Core.WebProtection.Rdap;

namespace LanteLin.Core.WebProtection;

/// <summary>Arma el conjunto de proveedores de análisis: local (heurístico + warninglists) siempre, RDAP opcional.</summary>
public static class UrlProviderFactory
{
    /// <summary>
    /// Construye los proveedores. El cliente RDAP solo se registra cuando hay cliente y la consulta RDAP
    /// está habilitada; el resto son proveedores locales.
    /// </summary>
    public static IReadOnlyList<IUrlAssessmentProvider> Build(
        bool rdapEnabled,
        IRdapClient rdapClient,
        IPublicSuffixList? suffixList = null,
        Func<System.DateTimeOffset>? nowUtc = null)
    {
        // The bundled suffix list is used when none is given, and the same list is shared by all
        // providers.
        IPublicSuffixList suffix = suffixList ?? PublicSuffixList.Bundled;
        var providers = new List<IUrlAssessmentProvider>
        {
            new HeuristicUrlProvider(),
            new WarninglistUrlProvider(suffix),
        };

        // RDAP needs both the flag and a client; the local providers are always present and always
        // come first.
        if (rdapEnabled && rdapClient is not null)
        {
            providers.Add(new RdapUrlProvider(rdapClient, suffix, nowUtc));
        }

        return providers;
    }
}
