/*
 * Declares an interface, internal by default since no modifier is given, for sending any data
 * object tagged with telemetry component, functionality and action values.
 */
using System.ServiceModel;
using Quamenia.ManagementSuite.Telemetry;
using static Quamenia.ManagementSuite.Telemetry.Telemetry;

namespace CyviVia.ManagementSuite.PatchBiz.PatchTelemetry
{
    interface IPatchTelemetry
    {
        void SendTelemetryData(Telemetry.Component component, Telemetry.Functionality functionality,
            Telemetry.FunctionalityAction functionalityAction, object data);
    }
}
