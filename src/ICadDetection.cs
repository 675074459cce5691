/*
 * Contract for listing installed CAD applications as detected installation records.
 */
using System.Collections.Generic;

namespace Eltador.PluginRegistration;

public interface ICadDetection
{
    IEnumerable<DetectedCadInstallation> FindInstalledCads();
}
