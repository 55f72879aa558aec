/*
 * Static holder for the Autofac container the workers resolve from.
 */
namespace App;

using Autofac;

public static class AppContext
{
	public static IContainer Container { get; set; } = null!;
}
