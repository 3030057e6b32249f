/*
 * Picks a greeting from the hour on the machine's local clock: morning before 12, afternoon before
 * 18, otherwise evening.
 */
using System;

namespace Solvitro.Core.Models;

// The generic time-of-day greeting.
public static class HomeGreeting
{
    public static string For(DateTimeOffset now)
    {
        int hour = now.LocalDateTime.Hour;
        if (hour < 12) return "Good morning";
        if (hour < 18) return "Good afternoon";
        return "Good evening";
    }
}
