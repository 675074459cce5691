/*
 * Declares a service that lists installed CAD applications as DetectedCadInstallation records.
 */
using System.Collections.Generic;

namespace Eltador.PluginRegistration;

public interface ICadDetection
{
    IEnumerable<DetectedCadInstallation> FindInstalledCads();
}
