using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace MiUsbFix {
    internal enum RedirectorActivation { Confirmed, Unconfirmed, NoResponse }

    /// <summary>
    /// Drives the redirector's own licence window through UI Automation, which exists on Windows
    /// only: Help → Enter License Key, then the key and OK.
    /// </summary>
    internal static class RedirectorLicense {
        /// <summary>
        /// Both values are in milliseconds. Each wait polls every 250 ms for up to 15 s, which is
        /// at most 60 polls.
        /// </summary>
        private const int Patience = 15000;
        private const int Step = 250;

        public static Task<bool> OpenAsync(string executable) {
            // Task.Run keeps the blocking Sleep polls off the UI thread.
            return Task.Run(delegate { return OpenLicenseWindow(executable) != null; });
        }

        public static Task<RedirectorActivation> ActivateAsync(string executable, string key) {
            return Task.Run(delegate {
                AutomationElement license = OpenLicenseWindow(executable);
                if (license == null) {
                    return RedirectorActivation.NoResponse;
                }
                // The first edit box in the licence window is taken as the key field.
                AutomationElement field = license.FindFirst(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                AutomationElement ok = license.FindFirst(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                    new PropertyCondition(AutomationElement.NameProperty, "OK")));
                if (field == null || ok == null) {
                    return RedirectorActivation.NoResponse;
                }
                // The snapshot must be taken before OK is pressed. Otherwise the redirector's
                // reply could already be in it and would never count as new.
                List<AutomationElement> before = Elements(executable, ControlType.Window);
                ((ValuePattern)field.GetCurrentPattern(ValuePattern.Pattern)).SetValue(key);
                ((InvokePattern)ok.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
                // A window that was not there before OK is the redirector's message.
                for (int waited = 0; waited < Patience; waited += Step) {
                    Thread.Sleep(Step);
                    List<AutomationElement> now = Elements(executable, ControlType.Window);
                    // A new window is checked before the licence window's disappearance, so an
                    // error message wins even if the licence window also closed.
                    if (now.Exists(delegate(AutomationElement window) { return !before.Contains(window); })) {
                        return RedirectorActivation.Unconfirmed;
                    }
                    // The licence window closing with no new window appearing is taken as
                    // acceptance.
                    if (!now.Contains(license)) {
                        return RedirectorActivation.Confirmed;
                    }
                }
                return RedirectorActivation.NoResponse;
            });
        }

        private static AutomationElement OpenLicenseWindow(string executable) {
            Redirector.Open(executable);
            // A timeout of 0 means a single look. A licence window that is already open is reused
            // without touching the menu.
            AutomationElement license = Wait(executable, ControlType.Window, "License", 0);
            if (license != null) {
                return license;
            }
            AutomationElement help = Wait(executable, ControlType.MenuItem, "Help", Patience);
            if (help == null) {
                return null;
            }
            ((ExpandCollapsePattern)help.GetCurrentPattern(ExpandCollapsePattern.Pattern)).Expand();
            AutomationElement enter = Wait(executable, ControlType.MenuItem, "Enter License Key", Patience);
            if (enter == null) {
                return null;
            }
            ((InvokePattern)enter.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
            return Wait(executable, ControlType.Window, "License", Patience);
        }

        private static AutomationElement Wait(string executable, ControlType type, string name, int timeout) {
            for (int waited = 0; ; waited += Step) {
                AutomationElement found = Elements(executable, type).Find(delegate(AutomationElement element) {
                    // Names match as case-insensitive substrings, so "License" also matches any
                    // longer title containing it.
                    return element.Current.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
                });
                // The timeout is tested after the search, so even a zero timeout searches once.
                if (found != null || waited >= timeout) {
                    return found;
                }
                Thread.Sleep(Step);
            }
        }

        /// <summary>
        /// Elements of one control type in every top-level window of the redirector's processes.
        /// </summary>
        private static List<AutomationElement> Elements(string executable, ControlType type) {
            List<AutomationElement> found = new List<AutomationElement>();
            // Processes are matched by the executable's file name without extension, so every
            // process with that name counts.
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable))) {
                // Each Process object is disposed once its windows have been searched.
                using (process) {
                    foreach (AutomationElement top in AutomationElement.RootElement.FindAll(TreeScope.Children,
                            new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id))) {
                        foreach (AutomationElement element in top.FindAll(TreeScope.Subtree,
                                new PropertyCondition(AutomationElement.ControlTypeProperty, type))) {
                            found.Add(element);
                        }
                    }
                }
            }
            return found;
        }
    }
}
