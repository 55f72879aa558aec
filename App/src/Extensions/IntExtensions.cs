/*
 * Converts an integer count into a TimeSpan of that many days, hours, minutes or seconds, so a
 * duration can be written as 5.Minutes().
 */
using System;

namespace App.Extensions;

public static class IntExtensions
{
    public static TimeSpan Days(this int days) => TimeSpan.FromDays(days);

    public static TimeSpan Hours(this int hours) => TimeSpan.FromHours(hours);

    public static TimeSpan Minutes(this int minutes) => TimeSpan.FromMinutes(minutes);

    public static TimeSpan Seconds(this int seconds) => TimeSpan.FromSeconds(seconds);
}
