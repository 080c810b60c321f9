/*
 * Gives license checks today's date by the machine's local clock.
 */
using Radar.Domain.Licensing;

namespace Radar.Application.Licensing;

public sealed class SystemLicenseClock : ILicenseClock
{
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}
