/*
 * Lets WPF application code resolve services from the shared container statically.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace RalnoVex;

public partial class App : Application
{
    /// <summary>
    /// GetRequiredService throws when no service of type T is registered.
    /// </summary>
    public static T Services<T>() where T : notnull => Program.Services.GetRequiredService<T>();
}
