/*
 * Runs the mail migration commands from the command line. Main hands the arguments to
 * ParseArgumentsAndRunCommand, which takes the first argument as the command, parses the rest with
 * CmdArgsParser, opens the log file, builds the account, provider and other inputs the command
 * needs, checks for unused arguments and then runs the matching Command method. Providers are
 * found by trying detectors in a fixed order, and the backup, restore and list commands end by
 * calling the provider's Shutdown. Errors come back as exceptions, which Main turns into log lines
 * and an exit code.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.Win32;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Utils;
using MailMigrator.Providers;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Dumps;
using MailMigrator.Detectors;

namespace MailMigrator
{
    class Program
    {
        /// <summary>
        /// Exit codes: 0 on success, 1 for a CommandLineArgumentException (bad usage, followed by a
        /// hint to run help), and 2 for any other exception. The log file is closed in finally on
        /// every path, so lines written up to a failure are kept.
        /// </summary>
        public static int Main(string[] args)
        {
            try {
                ParseArgumentsAndRunCommand(args);
            } catch (CommandLineArgumentException e) {
                Logger.Error(e.Message);
                Logger.Error("Run \"MailMigrator.exe help\" for more details on usage.");
                return 1;
            } catch (Exception e) {
                // Logger.Exception puts the message in the log as a warning and the stack trace as
                // debug; the Error call below also prints it to standard error for the user.
                Logger.Exception(e);
                Logger.Error("Error: " + e.Message);
                return 2;
            } finally {
                Logger.Shutdown();
            }
            return 0;
        }

        static void ParseArgumentsAndRunCommand(string[] args)
        {
            // An empty argument list is a usage error. Otherwise args[0] names the command and
            // only the remaining arguments, shifted down by one, reach CmdArgsParser; for example
            // "restore --domain=x" gives CommandName "restore" and CmdArgs ["--domain=x"].
            if (args.Length > 0) {
                string CommandName = args[0];
                string[] CmdArgs = new string[args.Length - 1];
                for (int i = 0; i < (args.Length - 1); ++i) {
                    CmdArgs[i] = args[i + 1];
                }
                CmdArgsParser argparser = new CmdArgsParser(CmdArgs);
                // The logger is set up before anything else so that provider detection and the
                // command itself can already write to the log file.
                ConfigureLogger(argparser);
                if (CommandName == "backup") {
                    // Account, provider and exclusion list are all built before
                    // CheckUnusedArguments, so the check runs only after every option this command
                    // reads has been looked up.
                    MailAccount account = CreateMailAccount(argparser);
                    IBackupProvider provider = CreateBackupProvider(argparser);
                    // Without --exclude-message-ids-file this is an empty list, so no IDs are
                    // excluded.
                    MessageIDList excludeMessageIDs = ReadMessageIDs(argparser);
                    argparser.CheckUnusedArguments();
                    CommandBackup(account, provider, excludeMessageIDs);
                } else if (CommandName == "restore") {
                    MailAccount account = CreateMailAccount(argparser);
                    IRestoreProvider provider = CreateRestoreProvider(argparser);
                    argparser.CheckUnusedArguments();
                    CommandRestore(account, provider);
                } else if (CommandName == "list-message-ids") {
                    MailAccount account = CreateMailAccount(argparser);
                    IRestoreProvider provider = CreateRestoreProvider(argparser);
                    // The account and provider have already been created at this point, so a
                    // missing --output-file is reported only after provider detection has run.
                    if (!argparser.Contains("--output-file")) {
                        throw new CommandLineArgumentException("Output file is not specified. Specify it with --output-file option.");
                    }
                    string fileName = argparser["--output-file"];
                    argparser.CheckUnusedArguments();
                    CommandListMessageIds(account, provider, fileName);
                } else if (CommandName == "print-dump-contents") {
                    string dumpFilename = null;
                    if (!argparser.Contains("--dump-file")) {
                        throw new CommandLineArgumentException("Dump file is not specified. Specify it with --dump-file option.");
                    }
                    dumpFilename = argparser["--dump-file"];
                    argparser.CheckUnusedArguments();
                    CommandPrintDump(dumpFilename);
                } else if (CommandName == "help" || CommandName == "--help" || CommandName == "/help" ||
                  CommandName == "-h" || CommandName == "-?" || CommandName == "/h" || CommandName == "/?") {
                    // Help reads no options and skips CheckUnusedArguments, so extra arguments
                    // after it are not checked.
                    CommandHelp();
                } else {
                    throw new CommandLineArgumentException(
                        "Invalid usage: invalid command was specified.\n" +
                        "Allowed commands: backup, restore, list-message-ids, print-dump-contents, help.");
                }
            } else {
                throw new CommandLineArgumentException("Invalid usage: no commands were specified");
            }
        }

        static void CommandBackup(MailAccount account, IBackupProvider provider, MessageIDList excludeMessageIDs)
        {
            // The exclusion list goes to the provider as it is; this method does no filtering of
            // its own.
            DumpWriter writer = new DumpWriter();
            // Shutdown runs in finally, so the provider is shut down even when the backup throws,
            // and the exception then goes on to Main.
            try {
                provider.DoBackupMessages(account, writer, excludeMessageIDs);
            } finally {
                provider.Shutdown();
            }
        }

        static void CommandRestore(MailAccount account, IRestoreProvider provider)
        {
            // Messages are read one at a time until ReadMessage returns null; a failure on one
            // message is logged and the loop goes on to the next.
            DumpReader reader = new DumpReader();
            // Maps each lower-cased UID to the message's flags text, filled only from messages
            // that have a UID and restored without throwing. A later message with the same UID, in
            // any letter case, replaces the earlier entry.
            StringDictionary messageIdsMap = new StringDictionary();
            // Counts every message read, failed ones included; the log lines show it 1-based as
            // index + 1.
            int index = 0;
            while (true) {
                MailMessage message = reader.ReadMessage();
                if (null == message) {
                    break;
                }
                try {
                    Logger.Debug("Restore message #{0}", index + 1);
                    provider.DoRestoreMessage(account, message);
                    if (message.HasUID)
                    {
                        messageIdsMap[message.UID.ToLowerInvariant()] = message.GetFlagsAsString();
                    }
                } catch (Exception e) {
                    MailMigratorLogger.LogMessageRestoreFailed(index + 1, account, e);
                }
                ++index;
            }
            // Registration runs once at least one message was read, even if all of them failed and
            // the map is empty. Example: three messages where the second throws give index 3 and a
            // map holding the first and third UIDs, provided both have one.
            if (index > 0)
            {
                try
                {
                    Logger.Debug("Register restored messages");
                    provider.RegisterRestoredMessages(account, messageIdsMap);
                }
                catch (Exception e)
                {
                    // A registration failure is logged rather than rethrown, so Shutdown below
                    // still runs and the command can still finish normally.
                    MailMigratorLogger.LogMessageRegistrationFailed(account, e);
                }
            }
            provider.Shutdown();
        }

        static void CommandListMessageIds(MailAccount account, IRestoreProvider provider, string filename)
        {
            // The provider fills the list, which is then written one ID per line in no particular
            // order, with duplicates collapsed by the HashSet, before the provider is shut down.
            MessageIDList messageIDs = new MessageIDList();
            provider.ListMessageIds(account, messageIDs);
            messageIDs.WriteToFile(filename);
            provider.Shutdown();
        }

        static void CommandPrintDump(string filename)
        {
            // Unlike restore, this reader is given the file named by --dump-file.
            DumpReader reader = new DumpReader(filename);
            // Puts two blank lines between consecutive messages and, when at least one message was
            // printed, after the last one as well.
            bool isFirst = true;
            int index = 0;
            while (true) {
                MailMessage message = reader.ReadMessage();
                if (null == message) {
                    break;
                }
                if (!isFirst) {
                    Console.WriteLine();
                    Console.WriteLine();
                } else {
                    isFirst = false;
                }
                Console.WriteLine("=============MESSAGE BEGIN===================");
                Console.WriteLine("Number: " + (index + 1));
                Console.WriteLine("Message ID: " + message.UID);
                Console.WriteLine("IMAP Folder: " + message.GetFolderName());
                Console.WriteLine("IMAP Flags: " + message.GetFlagsAsString());
                Console.WriteLine("Contents:");
                Console.WriteLine("*********************************************");
                // The body is decoded as ASCII, so bytes above 127 are printed as '?'.
                Console.WriteLine(Encoding.ASCII.GetString(message.BodyContent));
                Console.WriteLine("===============MESSAGE END===================");
                ++index;
            }
            if (!isFirst) {
                Console.WriteLine();
                Console.WriteLine();
            }
            // An empty dump prints only "Total messages: 0".
            Console.WriteLine("Total messages: " + index);
        }

        static void CommandHelp()
        {
            Console.WriteLine("Tool used to migrate mail messages between mail accounts.");
            Console.WriteLine("Usage: ");
            Console.WriteLine("MailMigrator.exe <command> <arguments>");
            Console.WriteLine("");
            Console.WriteLine("Available commands:");
            Console.WriteLine("- backup - backup messages of mail account");
            Console.WriteLine("- restore - restore messages of mail account");
            Console.WriteLine("- list-message-ids - list message IDs of mail account");
            Console.WriteLine("- print-dump-contents - print dump contents in human readable format");
            Console.WriteLine("- help - display that help message");
            Console.WriteLine("");
            Console.WriteLine("\"backup\" command");
            Console.WriteLine("The command writes dump of account messages to standard output.");
            Console.WriteLine("The dump has binary format.");
            Console.WriteLine("Arguments:");
            Console.WriteLine("--provider=<provider-id> - specify mail provider (mail server)");
            Console.WriteLine("If no mail provider was specified, the tool will use automatic detection.");
            Console.WriteLine("--domain=<domain> - specify domain name of mail account ");
            Console.WriteLine("(everything after '@' symbol)");
            Console.WriteLine("--mailname=<mailname> - specify mail name of mail account ");
            Console.WriteLine("(everything before '@' symbol)");
            Console.WriteLine("--password=<password> - specify password of mail account");
            Console.WriteLine("--account-description-file=<filename> - filename describing mail account to backup");
            Console.WriteLine("File should contain domain name, mail name and password delimeted by newlines.");
            Console.WriteLine("Either accounts description file, or all domain name, mail name and password options should be specified.");
            Console.WriteLine("Use the file in case if you have complex password or national symbols in domain name.");
            Console.WriteLine("--exclude-message-ids-file=<filename> - file with message ids that should not be dumped, ");
            Console.WriteLine("generated by list-message-ids command");
            Console.WriteLine("");
            Console.WriteLine("\"restore\" command");
            Console.WriteLine("The command expects dump (generated by \"backup\" command) at standard input");
            Console.WriteLine("Arguments:");
            Console.WriteLine("--provider=<provider-id> - specify mail provider (mail server)");
            Console.WriteLine("If no mail provider was specified, the tool will use automatic detection.");
            Console.WriteLine("--domain=<domain> - specify domain name of mail account ");
            Console.WriteLine("(everything after '@' symbol)");
            Console.WriteLine("--mailname=<mailname> - specify mail name of mail account ");
            Console.WriteLine("(everything before '@' symbol)");
            Console.WriteLine("--password=<password> - specify password of mail account");
            Console.WriteLine("--account-description-file=<filename> - filename describing mail account to backup");
            Console.WriteLine("File should contain domain name, mail name and password delimeted by newlines.");
            Console.WriteLine("Either accounts description file, or all domain name, mail name and password options should be specified.");
            Console.WriteLine("");
            Console.WriteLine("\"list-message-ids\" command");
            Console.WriteLine("List message IDs that are already exist on the server.");
            Console.WriteLine("That command should be executed on the target server, and ");
            Console.WriteLine("its results should be provided to the source server ");
            Console.WriteLine("with --exclude-message-ids-file option");
            Console.WriteLine("Arguments:");
            Console.WriteLine("--provider=<provider-id> - specify mail provider (mail server)");
            Console.WriteLine("If no mail provider was specified, the tool will use automatic detection.");
            Console.WriteLine("--domain=<domain> - specify domain name of mail account ");
            Console.WriteLine("(everything after '@' symbol)");
            Console.WriteLine("--mailname=<mailname> - specify mail name of mail account ");
            Console.WriteLine("(everything before '@' symbol)");
            Console.WriteLine("--password=<password> - specify password of mail account");
            Console.WriteLine("--account-description-file=<filename> - filename describing mail account to backup");
            Console.WriteLine("File should contain domain name, mail name and password delimeted by newlines.");
            Console.WriteLine("Either accounts description file, or all domain name, mail name and password options should be specified.");
            Console.WriteLine("--output-file=<filename> - specify filename to write message IDs to");
            Console.WriteLine("");
            Console.WriteLine("\"print-dump-contents\" command");
            Console.WriteLine("Use this command for debugging, when you want to view ");
            Console.WriteLine("contents of binary dump generated by \"backup\" command.");
            Console.WriteLine("Arguments:");
            Console.WriteLine("--dump-file=<filename> - specify name of a file with dump ");
            Console.WriteLine("generated by \"backup\" command");
            Console.WriteLine("");
            Console.WriteLine("Overall arguments, applicable to all commands:");
            Console.WriteLine("--log-file=<filename> - specify name of a file to write log with debugging information to");
            Console.WriteLine("");
            Console.WriteLine("Available providers for backup:");
            // The provider lists come from ProviderFactory, so the help text follows whatever
            // providers it returns.
            foreach (IProvider provider in ProviderFactory.GetAllBackupProviders()) {
                Console.WriteLine("- " + provider.GetProviderId() + " (" + provider.GetShortTitle() + ")");
            }
            Console.WriteLine("Available providers for restore:");
            foreach (IProvider provider in ProviderFactory.GetAllRestoreProviders()) {
                Console.WriteLine("- " + provider.GetProviderId() + " (" + provider.GetShortTitle() + ")");
            }
            Console.WriteLine("");
            Console.WriteLine("Additional arguments that could be passed for specific providers:");
            // Only backup providers are scanned for extra parameters, and a provider is listed
            // only if it declares at least one.
            foreach (IProvider provider in ProviderFactory.GetAllBackupProviders()) {
                ProviderParameter[] parameters = provider.GetParameters().GetParametersArray();
                if (parameters.Length > 0) {
                    Console.WriteLine("Provider '" + provider.GetProviderId() + "'");
                    foreach (ProviderParameter parameter in parameters) {
                        Console.WriteLine("--" + parameter.Name + ": " + parameter.Description);
                    }
                }
            }
        }

        static void ConfigureLogger(CmdArgsParser argparser)
        {
            // Without --log-file no file is opened, and the Logger writes nothing except what
            // Error sends to standard error.
            if (argparser.Contains("--log-file"))
            {
                Logger.SetLogFilename(argparser["--log-file"]);
            }
        }

        static IBackupProvider CreateBackupProvider(CmdArgsParser argparser)
        {
            // Detectors are tried in priority order: explicit command-line choice, then Plesk,
            // then probing. The first whose IsApplicable returns true supplies the provider and
            // later ones are not asked; if none applies, the exception reaches Main as exit code
            // 2.
            IBackupProviderDetector[] detectors = new IBackupProviderDetector[] {
                new CommandLineBackupProviderDetector(argparser),
                new PleskBackupProviderDetector(argparser),
                new ProbingBackupProviderDetector(argparser)
            };
            foreach (var detector in detectors) {
                if (detector.IsApplicable()) {
                    return detector.Detect();
                }
            }
            throw new Exception("Internal error: failed to detect backup provider");
        }

        static IRestoreProvider CreateRestoreProvider(CmdArgsParser argparser)
        {
            // Same order and first-match rule as CreateBackupProvider, using the restore
            // detectors.
            IRestoreProviderDetector[] detectors = new IRestoreProviderDetector[] {
                new CommandLineRestoreProviderDetector(argparser),
                new PleskRestoreProviderDetector(argparser),
                new ProbingRestoreProviderDetector(argparser)
            };
            foreach (var detector in detectors) {
                if (detector.IsApplicable()) {
                    return detector.Detect();
                }
            }
            throw new Exception("Internal error: failed to detect restore provider");
        }

        static MailAccount CreateMailAccount(CmdArgsParser argparser)
        {
            string Domain = null;
            string Username = null;
            string Password = null;
            // The description file takes precedence: when it is given, --domain, --mailname and
            // --password are not read here even if they are present.
            if (argparser.Contains("--account-description-file")) {
                string FileName = argparser["--account-description-file"];
                string Content = File.ReadAllText(FileName);
                // The text is split on '\n' only, so Trim is what strips the '\r' of CRLF files
                // along with surrounding spaces. A file with fewer than three lines makes the
                // indexing throw an IndexOutOfRangeException, which Main reports with exit code 2;
                // lines after the third are ignored.
                string[] Parts = Content.Split(new char[] { '\n' });
                Domain = Parts[0].Trim();
                Username = Parts[1].Trim();
                Password = Parts[2].Trim();
            } else if (argparser.Contains("--domain") && argparser.Contains("--mailname") &&
                argparser.Contains("--password")) {
                // The command-line values are used exactly as given, without trimming.
                Domain = argparser["--domain"];
                Username = argparser["--mailname"];
                Password = argparser["--password"];
            } else {
                // Giving only some of the three options also ends up here.
                throw new CommandLineArgumentException("Information about account was not specified. Please specify " +
                    "it by providing --domain, --mailname and --password arguments (all of them must be specified). " +
                    "Alternatively you could provide this information with file using --account-description-file option. " +
                    "The file should contain domain name, mailname and password delimeted by newline character. " +
                    "Use the file when you need to provide IDN domain name or some complex password");
            }
            // The constructor takes user name and password first and domain last, which differs
            // from the order of the description file.
            return new MailAccount(Username, Password, Domain);
        }

        static MessageIDList ReadMessageIDs(CmdArgsParser argparser)
        {
            MessageIDList list = new MessageIDList();
            if (argparser.Contains("--exclude-message-ids-file")) {
                string FileName = argparser["--exclude-message-ids-file"];
                list.ReadFromFile(FileName);
            }
            return list;
        }
    }
}
