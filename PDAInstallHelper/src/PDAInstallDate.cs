/*
 * Records and clears install-state values under a machine-wide registry key, chosen by the first
 * command-line argument. With no argument, it reads a stored serial number; when that is absent or
 * its Decryptor does not report it valid, it writes a day number for today once and sets an
 * install flag. "CANCEL" removes both values; any other argument removes only the flag. Main opens
 * the shared key before any of these run.
 */
using System;
using Microsoft.Win32;
using Decrypt;
using System.Windows.Forms;
namespace PDAInstallHelper
{
    class PDAInstallDate
    {   internal static String REG_KEY =
                        @"Software\ACT for Palm 2.0\Install";

        internal static RegistryKey rk ;

        [STAThread]
        static void Main(string[] args)
        {
             // CreateSubKey opens the key writable, creating it if missing.
             rk = Registry.LocalMachine.CreateSubKey(REG_KEY);
             PDAInstallDate pid = new PDAInstallDate();
            String argTest = "";
             if (args.Length == 0)
            {
                pid.Installing();
            } else {
                argTest = args[0];
                if (argTest.StartsWith("-"))
                {
                    // Drops one leading dash, so "-cancel" and "cancel" both match; ToUpper makes
                    // the match case-insensitive.
                    argTest = argTest.Substring(1, argTest.Length - 1);
                }
                if (argTest.ToUpper() == "CANCEL") { pid.Cancel(); }
                else { pid.Done(); }
            }
        }

        public void Installing()
        {
            String sn, dt;
            Boolean values = true;

            try
            {
                if (rk != null)
                {
                    sn = (String)rk.GetValue("SerialNumber");
                    if (sn != null && sn.Length > 0)
                    {
                        Decrypt.Decryptor den = new Decryptor(sn);
                        if (den.IsValid)
                        {
                            values = false;
                        }
                    }

                    if (values) {
                        dt = (String)rk.GetValue("ITS");
                        // ITS is stamped only once; an existing value is kept on later runs.
                        if (dt == null || dt.Length == 0)
                        {
                            long d = ToJulianDate(System.DateTime.Now);
                            // A long is stored as a string value, which is why the cast to String
                            // above can read it back.
                            rk.SetValue("ITS", d);
                        }
                        rk.SetValue("Install", "1");
                    } 
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            finally
            {
                if (rk != null) { rk.Close(); }
            }
        }

        public void Cancel()
        {
            try
            {
                // If ITS is missing, this throws and Install is not deleted either.
                rk.DeleteValue("ITS");
                rk.DeleteValue("Install");
            }
            catch {; }
        }

        public void Done()
        {
            try { rk.DeleteValue("Install"); }
            catch {; }
        }

        public static long ToJulianDate(System.DateTime gregorianDate)
        {
            double year  = gregorianDate.Year;
            double month = gregorianDate.Month;
            double day   = gregorianDate.Day;

            // a is 1 for January and February, else 0, so the year counts from March.
            double a =     (int)((14 - month) / 12);
            double y = year + 4800 - a;
            double m =  month + 12 * a - 3;

            // For 2000-01-01: a=1, y=6799, m=10, giving 1+306+2481635+1699-67+16-32045 = 2451545.
            double julianDate = day + (int)(((153 * m) + 2) / 5) + (365 * y) +
                (int)(y / 4) - (int)(y / 100) + (int)(y / 400) - 32045;

            return (long)julianDate;
        }
    }
}
