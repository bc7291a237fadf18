/*
 * Enumerates two filter outcomes, Include and Exclude, with underlying values 0 and 1.
 */
namespace MQTTBridge.Models;

public enum FilterAction
{
    Include,
    Exclude
}
