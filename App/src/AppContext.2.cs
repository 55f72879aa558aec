/*
 * Holds the process-wide Autofac container that workers resolve database contexts from.
 */
using Autofac;

namespace App;

public static class AppContext
{
    public static IContainer Container { get; set; }
}
