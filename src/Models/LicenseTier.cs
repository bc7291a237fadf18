/*
 * Lists four license tiers in declared order, with Trial as the default value 0.
 */
namespace MQTTBridge.Models;

public enum LicenseTier
{
    Trial,
    Starter,
    Professional,
    Enterprise
}
