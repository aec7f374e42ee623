/*
 * Collects startup settings from the command line, and reads and writes INI files.
 * GetApplicationArguments rebuilds the raw process arguments so that a path split on spaces, given
 * after -e or as ini=..., becomes one argument. ParseArgumentsToCommandLineOptions parses that
 * list and stores the ini folder, licence path and jobs in static fields, which IniPath,
 * IniFilePath, LicencePath and Jobs then read. Setting OverrideIniPath before parsing keeps its
 * folder and makes parsing count as successful. INIRead, INIWrite and INIRemoveSection each build
 * an ini parser with the same settings and use code page 1252 text.
 */
using CommandLine;
using IniParser;
using IniParser.Model;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Gartetix.GartetixX.Tools
{
    public static class IniTools
    {
        /// <summary>
        /// Raw -j value, split on ';' by Jobs; it is set only by a successful parse.
        /// </summary>
        private static string _jobs;
        /// <summary>
        /// Folder that holds gartetix60.ini, not the file itself; IniFilePath appends the file
        /// name.
        /// </summary>
        private static string _iniFilePath { get; set; }
        private static string _licenceFilePath { get; set; }
        /// <summary>
        /// Once true, ParseArgumentsToCommandLineOptions leaves _iniFilePath as OverrideIniPath set
        /// it; nothing here resets the flag.
        /// </summary>
        private static bool _overrideIniPath { get; set; }

        /// <summary>
        /// Write-only, and it must be set before ParseArgumentsToCommandLineOptions to have an
        /// effect.
        /// </summary>
        public static string OverrideIniPath { set { _overrideIniPath = true; _iniFilePath = value; } }

        /// <summary>
        /// Filled by the CommandLine parser from the short or long option named in each attribute.
        /// Only -e is required, so parsing fails without it unless OverrideIniPath was set.
        /// </summary>
        public class CommandLineOptions
        {
            [Option('d', "overrideDatabaseConnection", Required = false)]
            public string OverrideDatabaseConnectionString { get; set; }

            [Option('x', "promanxdbconnection", Required = false, DefaultValue = "")]
            public string PromanxDatabaseConnection { get; set; }

            [Option('i', "oldprojectid", Required = false, DefaultValue = 0)]
            public int OldProjectId { get; set; }

            [Option('v', "oldprojectshort", Required = false, DefaultValue = "")]
            public string OldProjectShort { get; set; }

            [Option('r', "resync", DefaultValue = false)]
            public bool Resync { get; set; }

            [Option('e', "inifilepath", Required = true)]
            public string IniFilePath { get; set; }

            [Option('l', "licence", Required = false, DefaultValue = "")]
            public string LicenceFilePath { get; set; }

            [Option('n', "restart", Required = false, DefaultValue = false)]
            public bool Restart { get; set; }

            [Option('j', "Jobs", Required = false, DefaultValue = "")]
            public string Jobs { get; set; }
        }

        /// <summary>
        /// Returns null, not an empty array, when no jobs were given. "a;;b" yields three entries,
        /// the middle one empty.
        /// </summary>
        public static string[] Jobs { get { string[] tmpJobs = null; if (!String.IsNullOrWhiteSpace(_jobs)) tmpJobs = _jobs.Split(';'); return tmpJobs; } }
        /// <summary>
        /// Rebuilds Environment.GetCommandLineArgs, whose first entry is the program path, so that
        /// a path split by spaces comes back as one argument. Example: [app, -e, C:\My, Data, -l,
        /// x.lic] becomes [app, -e, C:\My Data, -l, x.lic].
        /// </summary>
        public static string[] GetApplicationArguments()
        {
            string[] tmpArguments = Environment.GetCommandLineArgs();
            try
            {
                List<string> tmpCommandLine = new List<string>();
                string tmpFilePath = String.Empty;
                bool isPath = false;
                foreach (string arg in tmpArguments)
                {
                    // A -l option, or any other option after the path, ends the path being
                    // collected, so the collected path is added before the option itself.
                    if (arg.ToLower().StartsWith("-l") || (isPath && arg.StartsWith("-")))
                    {
                        if (!string.IsNullOrWhiteSpace(tmpFilePath))
                        {
                            tmpCommandLine.Add(tmpFilePath);
                            tmpFilePath = String.Empty;
                            isPath = false;
                        }
                        tmpCommandLine.Add(arg);
                    }
                    else
                    {
                        // After -e or ini=, every later argument up to the next option is appended
                        // to the path with one space between parts.
                        if (isPath)
                        {
                            // The first piece is taken as is and each later piece gets one space
                            // before it, so the separators between split pieces come back as
                            // single spaces.
                            if (tmpFilePath == String.Empty)
                                tmpFilePath = tmpFilePath + arg;
                            else
                                tmpFilePath = tmpFilePath + string.Format(" {0}", arg);
                        }
                        else if (arg.ToLower().StartsWith("ini="))
                        {
                            // ini=path is rewritten as -e followed by the path, which is only
                            // added once the path ends.
                            tmpCommandLine.Add("-e");
                            // Text after the first '='. A bare "ini=" takes its path from the
                            // following arguments instead.
                            tmpFilePath = arg.Substring(arg.IndexOf('=') + 1);
                            isPath = true;
                        }
                        else if (arg.ToLower().StartsWith("-e"))
                        {
                            // The option is kept as given, and the path is collected from the
                            // arguments that follow it.
                            tmpCommandLine.Add(arg);
                            isPath = true;
                        }
                        else
                        {
                            tmpCommandLine.Add(arg);
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(tmpFilePath))
                    tmpCommandLine.Add(tmpFilePath);
                tmpArguments = tmpCommandLine.ToArray();
            }
            catch (Exception ex)
            {
                // Any failure yields an empty array, which CheckParameterComplete treats as
                // incomplete.
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.ERROR, "IniTools.GetApplicationArguments()", "There was an error reading application Arguments", ex);
                tmpArguments = new string[0];
            }
            return tmpArguments;
        }
        /// <summary>
        /// Fills aOptions from the rebuilt arguments and copies values into the static fields. The
        /// ini folder is copied even when parsing fails, but the licence path and jobs only on
        /// success. With OverrideIniPath set, the result is always true.
        /// </summary>
        public static bool ParseArgumentsToCommandLineOptions(out CommandLineOptions aOptions)
        {
            aOptions = new CommandLineOptions();
            bool parsedParameter = Parser.Default.ParseArguments(GetApplicationArguments(), aOptions);
            if (!_overrideIniPath)
                _iniFilePath = aOptions.IniFilePath;
            else
                parsedParameter = true;
            if (parsedParameter)
                _licenceFilePath = aOptions.LicenceFilePath;
            if (parsedParameter)
                _jobs = aOptions.Jobs;
            return parsedParameter;
        }

        /// <summary>
        /// True when at least one argument follows the program path; it does not check which
        /// options they are.
        /// </summary>
        public static bool CheckParameterComplete()
        {
            return GetApplicationArguments().Length > 1;
        }

        /// <summary>
        /// The ini folder, or whatever SystemTools.CheckVirtualStorePath returns when that differs
        /// from it. Throws when no folder is known.
        /// </summary>
        public static string IniPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_iniFilePath))
                {
                    string correctedIniFilePath = SystemTools.CheckVirtualStorePath(_iniFilePath, "gartetix60.ini");
                    if (correctedIniFilePath != _iniFilePath)
                        return correctedIniFilePath;
                    return _iniFilePath;
                }
                else { throw new Exception("Ini-FilePath empty, please check application arguments."); }
            }
        }

        /// <summary>
        /// Gives an empty string rather than null when no licence path was parsed.
        /// </summary>
        public static string LicencePath
        {
            get
            {
                string tmpValue = string.Empty;
                if (!string.IsNullOrWhiteSpace(_licenceFilePath))
                {
                    tmpValue = _licenceFilePath;
                }
                return tmpValue;
            }
        }

        /// <summary>
        /// The PoolPfad key of the Pfad section in gartetix60.ini, or "" when absent. IniFilePath
        /// is evaluated before INIRead runs, so a missing folder throws here instead of being
        /// caught.
        /// </summary>
        public static string DbIniPath { get { return IniTools.INIRead("Pfad", "PoolPfad", "", IniFilePath); } }

        /// <summary>
        /// Full path of gartetix60.ini inside the folder that IniPath resolves. Throws when no
        /// folder is known.
        /// </summary>
        public static string IniFilePath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_iniFilePath))
                {
                    string correctedIniFilePath = SystemTools.CheckVirtualStorePath(_iniFilePath, "gartetix60.ini");
                    if (correctedIniFilePath != _iniFilePath)
                        return Path.Combine(correctedIniFilePath, "gartetix60.ini");
                    return Path.Combine(_iniFilePath, "gartetix60.ini");
                }
                else { throw new Exception("Ini-FilePath empty, please check application arguments."); }
            }
        }

        #region Read/Write INI-File
        /// <summary> 
        /// Lesen von Werten aus einer INI-Datei 
        /// </summary> 
        /// <param name="aSection">Abschnitt der im INI-File gelesen werden soll</param> 
        /// <param name="aKey">der zu lesende Wert</param> 
        /// <param name="aDefault">der Rückgabewert falls nichts gefunden wird. Typischerweise leerer String</param>
        /// <param name="aINIFile">Das INI-File, welches geöffnet werden muss</param> 
        public static string INIRead(string aSection, string aKey, string aDefault, string aINIFile = null)
        {
            try
            {
                if (aINIFile == null)
                {
                    // The gartetix60.ini in the settings folder, as DbIniPath reads it.
                    aINIFile = IniFilePath;
                }
                var parser = new FileIniDataParser();
                // Same settings as INIWrite and INIRemoveSection: duplicate keys and sections and
                // keys before any section do not fail parsing, names match regardless of case, and
                // lines starting with an apostrophe are comments.
                parser.Parser.Configuration.AllowDuplicateKeys = true;
                parser.Parser.Configuration.AllowDuplicateSections = true;
                parser.Parser.Configuration.AllowKeysWithoutSection = true;
                parser.Parser.Configuration.CommentString = "'";
                parser.Parser.Configuration.CaseInsensitive = true;
                if (File.Exists(aINIFile))
                {
                    // CodePagesEncodingProvider supplies code page 1252 directly, without a
                    // registered provider.
                    var encoding = CodePagesEncodingProvider.Instance.GetEncoding(1252);
                    IniData data = parser.ReadFile(aINIFile, encoding);
                    // A missing section, a missing key and an empty value all give aDefault, so
                    // callers cannot tell a blank entry from an absent one.
                    if (!data.Sections.ContainsSection(aSection))
                        return aDefault;
                    if (data.Sections[aSection].ContainsKey(aKey))
                    {
                        string value = data[aSection][aKey];
                        if (string.IsNullOrEmpty(value))
                            return aDefault;
                        else
                            return value;
                    }
                    else { return aDefault; }
                }
                else { return aDefault; }
            }
            catch (Exception ex)
            {
                // Read and parse errors, including a missing settings folder when aINIFile was
                // null, are logged and turned into aDefault.
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.ERROR, "IniTools.INIRead", "Could not read INI file (" + aSection + "):", ex);
                return aDefault;
            }
        }
        /// <summary>
        /// Schreiben von Werten in eine INI-Datei 
        /// </summary> 
        /// <param name="aSection">Abschnitt der im INI-File geschrieben werden soll</param> 
        /// <param name="aKey">der zu schreibende Schlüssel</param> 
        /// <param name="aParameter">Das zu schreibende Wert</param> 
        /// <param name="aIniFile">Das INI-File, welches zu schreiben ist</param>
        public static bool INIWrite(string aSection, string aKey, string aParameter, string aIniFile)
        {
            try
            {
                // A null or empty path returns false without touching the disk.
                if (!String.IsNullOrEmpty(aIniFile))
                {
                    FileIniDataParser parser = new FileIniDataParser();
                    parser.Parser.Configuration.AllowDuplicateKeys = true;
                    parser.Parser.Configuration.AllowDuplicateSections = true;
                    parser.Parser.Configuration.AllowKeysWithoutSection = true;
                    parser.Parser.Configuration.CaseInsensitive = true;
                    parser.Parser.Configuration.CommentString = "'";
                    if (!File.Exists(aIniFile))
                    {
                        // A missing file is created empty first so that ReadFile can parse it.
                        // Dispose closes the stream that File.Create opens.
                        File.Create(aIniFile).Dispose();
                    }
                    IniData data = parser.ReadFile(aIniFile, Encoding.GetEncoding(1252));
                    data.Sections.AddSection(aSection);
                    // When AddKey returns false because the key already exists, the existing value
                    // is overwritten instead.
                    bool keyAdded = data.Sections.GetSectionData(aSection).Keys.AddKey(aKey, aParameter);
                    if (!keyAdded)
                    {
                        data[aSection][aKey] = aParameter;
                    }
                    parser.WriteFile(aIniFile, data, Encoding.GetEncoding(1252));
                    return true;
                }
                else
                    return false;
            }
            catch (Exception)
            {
                // Unlike INIRead and INIRemoveSection, failures here are returned as false without
                // logging.
                return false;
            }
        }
        /// <summary>
        /// Remove Section from iniFile
        /// </summary>
        public static bool INIRemoveSection(string aSection, string aIniFile)
        {
            // Stays false unless the file was read and written back; an empty path also leaves it
            // false.
            bool retValue = false;
            try
            {
                if (!String.IsNullOrEmpty(aIniFile))
                {
                    FileIniDataParser parser = new FileIniDataParser();
                    parser.Parser.Configuration.AllowDuplicateKeys = true;
                    parser.Parser.Configuration.AllowDuplicateSections = true;
                    parser.Parser.Configuration.AllowKeysWithoutSection = true;
                    parser.Parser.Configuration.CaseInsensitive = true;
                    parser.Parser.Configuration.CommentString = "'";
                    if (!File.Exists(aIniFile))
                    {
                        // Thrown so that the missing file reaches the log below and the method
                        // returns false.
                        throw new Exception("IniFile not found at " + aIniFile);
                    }
                    IniData data = parser.ReadFile(aIniFile, Encoding.GetEncoding(1252));
                    // If the section is absent, the file is still rewritten and the method returns
                    // true.
                    data.Sections.RemoveSection(aSection);
                    parser.WriteFile(aIniFile, data, Encoding.GetEncoding(1252));
                    retValue = true;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.ERROR, "IniTools.INIRemoveSection", ("Error while trying to remove Ini-Section: " + aSection), ex);
            }
            return retValue;
        }
        #endregion
    }
}
