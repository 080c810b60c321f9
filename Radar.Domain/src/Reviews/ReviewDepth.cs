/*
 * Three review depths; Quick is first, so it is the default value.
 */
namespace Radar.Domain.Reviews;

public enum ReviewDepth
{
    Quick,
    Standard,
    Deep
}
