/*
 * Entry point that parses the command line, builds the registrations for the current operating
 * system and runs Register or Unregister on each one with the same parameters. A failure in one
 * registration is logged and the remaining ones still run. The process returns 0 only when every
 * registration succeeded and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Archicad;
using Eltador.Registry;
using Eltador.PluginRegistration.Sketchup;
using Eltador.PluginRegistration.Vectorworks;

namespace Eltador.PluginRegistration
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var registrationArgs = RegistrationArgs.Parse(args);
            var parameters = new PluginRegistrationParameters(registrationArgs.AllUser, registrationArgs.Resolver);

            var console = new ConsoleLogger();
            var allUserMessage = registrationArgs.AllUser ? "all-user" : "per-user";
            var unregMessage = registrationArgs.Unregister ? "Unregister" : "Register";
            // Parse has already expanded BaseDirectory to an absolute path.
            console.LogInformation($"{unregMessage} plugins {allUserMessage} at {registrationArgs.BaseDirectory}");

            var fileSystem = new NativeFileSystemProvider(console);

            var list = new List<IPluginRegistration>();
            // On Windows there are registrars for Archicad, Revit, Rhino, SketchUp and
            // Vectorworks, and they share one NativeRegistryProvider instance.
            if (OperatingSystem.IsWindows())
            {
                var registryProvider = new NativeRegistryProvider();
                list.Add(new Archicad.WindowsRegistration(registryProvider, console));
                list.Add(new Revit.WindowsRegistration(fileSystem, console));
                list.Add(new Rhino.WindowsRegistration(registryProvider, console));
                list.Add(new Sketchup.Registration(fileSystem, console));
                list.Add(new Vectorworks.WindowsRegistration(fileSystem, registryProvider, console));
            }
            // The macOS list has no Revit entry; SketchUp uses the same Registration type on both
            // platforms.
            if (OperatingSystem.IsMacOS())
            {
                list.Add(new Archicad.MacRegistration(fileSystem, console));
                list.Add(new Rhino.MacRegistration(fileSystem, console));
                list.Add(new Sketchup.Registration(fileSystem, console));
                list.Add(new Vectorworks.MacRegistration(fileSystem, console));
            }

            var success = true;
            foreach (var reg in list)
            {
                // The catch covers both calls, so one failing host never stops later ones from
                // being processed.
                try
                {
                    if (registrationArgs.Unregister)
                    {
                        reg.Unregister(parameters);
                    }
                    else
                    {
                        reg.Register(parameters);
                    }
                }
                catch (Exception e)
                {
                    console.LogException(e);
                    success = false;
                }
            }

            if (success)
            {
                // Appending "ed" to the lowercased verb yields "registered" or "unregistered".
                console.LogInformation("All plugins have been " + unregMessage.ToLower() + "ed successfully.");
                return 0;
            }

            console.LogError("Registration failed with one or more errors.");
            return 1;
        }
    }
}
