// The host's part: loads the configuration and the given data files into the stand-in database, runs one
// job through the project's own entry point and prints the result.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using cyviRix.Framework.Context;
using cyviRix.Framework.Service;
using cyviRix.PQRS.ClientUtil;
using cyviRix.PQRS.ServerUtil;
using cyviRix.Prm.BusinessObject;
using FrameworkBO.Util.Cat1Config;
using Neo.Core;
using Neo.Database;
using PQRSUtil;
using PQRSUtil.Cat1;

namespace Example
{
    /// <summary>
    /// Each command is one row of the Commands table. Main finds the row and gives its job a Run
    /// built over the loaded store, and whatever string the job returns is what gets printed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each row holds the name, the usage text shown in help, and the job. The name is matched
        /// exactly and case-sensitively against the first argument after the data files. Jobs whose
        /// calls return bool or int turn them into text with ToString, so they print "True",
        /// "False" or a count. If two rows shared a name, FirstOrDefault would pick the earlier
        /// one.
        /// </summary>
        private static readonly List<(string Name, string Arguments, Func<Run, string> Job)> Commands = new List<(string, string, Func<Run, string>)>
        {
            ("cat1", "RULE_MEASURE_NAME PATIENT_UID START END [--hint HINT_FILE [--errors-as-html]] [--cda-section CDA_SECTION_UID] [--visit UID] [--care-plan UID] [--attachment-group UID]", Cat1),
            ("aggregate", "BATCH_TYPE NAME=VALUE...", Aggregate),
            ("aggregate-sync", "BATCH_TYPE NAME=VALUE...", r => PQRSClientUtil.GenerateAggregate(r.Positional(0), r.Client, r.Parameters(), out var html, out var name) + Environment.NewLine + name + Environment.NewLine + html),
            ("summary", "BATCH_UID [--xml]", r => (r.Flag("--xml") ? new DocumentBatchAggregate().GetAggregateHmtl(r.Client.Server.DBContext, null, r.Guid(0), true) : PQRSClientUtil.GetAggregateHmtl(r.Client, r.Guid(0))) ?? "No summary yet"),
            ("link", "LINK_CONTENTS QUERY_STRING", r => PQRSClientUtil.HandleHyperlinkClicked(r.Client, r.Positional(0), r.Positional(1), out var html) ? html : "Link not handled"),
            ("running", "BATCH_UID", r => PQRSClientUtil.FindRunningService(r.Client, r.Guid(0)).ToString()),
            ("stop", "BATCH_UID", r => PQRSClientUtil.StopBatch(r.Client, r.Guid(0)).ToString()),
            ("clear", "BATCH_UID", r => PQRSClientUtil.ClearBatch(r.Client, r.Guid(0)).ToString()),
            ("clear-individual", "BATCH_UID", r => { PQRSClientUtil.ClearIndividual(r.Client, r.Guid(0)); return "done"; }),
            ("clear-errors", "BATCH_UID", r => PQRSClientUtil.ClearBatchErrors(r.Client, r.Guid(0)).ToString()),
            ("delete", "BATCH_UID", r => PQRSClientUtil.DeleteBatch(r.Client, r.Guid(0)).ToString()),
            ("rename", "BATCH_UID NEW_NAME", r => PQRSClientUtil.RenameBatch(r.Context, r.Guid(0), r.Positional(1)).ToString()),
            ("export-summary", "BATCH_UID FILE", r => PQRSClientUtil.ExportSummaryReport(r.Context, r.Guid(0), r.Positional(1), out var error) ? "exported" : error),
            ("export-patients", "BATCH_UID FILE.zip", r => PQRSClientUtil.ExportPatientReports(r.Context, r.Guid(0), r.Positional(1)) + " patient reports exported"),
            ("patient-reports", "BATCH_UID", PatientReports),
            ("patient-html", "BATCH_PATIENT_UID [--xml]", r => new DocumentBatchIndividual().GetIndividualHtml(r.Client.Server.DBContext, r.Guid(0), r.Flag("--xml"))),
            ("batch-status", "BATCH_UID", BatchStatus),
            ("patient-list", "BATCH_UID RULE_NUMBER TITLE SUBTITLE POPULATION INSTANCE SUBHEADING ANSICODE DISPLAY_ERRORS", PatientList),
            ("patient-report", "PQRS|MUII PATIENT_UID START END MEASURE_IDS PROVIDER_UIDS", PatientReport),
        };

        /// <summary>
        /// Exit codes: 0 for success or bare help, 2 for an unknown command, 1 when the job throws.
        /// </summary>
        public static int Main(string[] args)
        {
            // Only the leading run of arguments ending in .xml (any case) are data files, because
            // the first other argument stops TakeWhile. In "a.xml b.xml export-summary B out.xml",
            // out.xml stays with the command.
            var files = args.TakeWhile(a => a.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
            var rest = args.Skip(files.Count).ToList();
            string save = null;
            // --save is recognised only right after the data files and only with a value. With
            // "--save" alone, rest.Count is 1, so "--save" is looked up as a command name and the
            // usage text is printed.
            if (rest.Count > 1 && rest[0] == "--save")
            {
                save = rest[1];
                rest = rest.Skip(2).ToList();
            }
            // With no command word the default tuple has a null Job, and an unknown name gives the
            // same through FirstOrDefault, so both cases reach the usage branch below.
            var command = rest.Count == 0 ? default : Commands.FirstOrDefault(c => c.Name == rest[0]);
            if (command.Job == null)
            {
                Console.WriteLine("Example.exe DATA.xml [DATA2.xml ...] [--save OUT.xml] COMMAND ARGS...");
                foreach (var c in Commands) Console.WriteLine("  " + c.Name + " " + c.Arguments);
                return rest.Count == 0 ? 0 : 2;
            }

            // Loading happens before the try, so a missing config folder or a failing load is not
            // turned into the "Error:" line and exit code 1.
            var store = DataStore.Current;
            // Config files load first, sorted by path, and the given data files follow in the
            // order given.
            foreach (var file in Directory.GetFiles(ConfigFolder(), "*.xml").OrderBy(f => f)) store.Load(file);
            foreach (var file in files) store.Load(file);
            try
            {
                // Run receives only the command's own arguments: for "summary B --xml" that is
                // ["B", "--xml"].
                var result = command.Job(new Run(store, rest.Skip(1).ToList()));
                // Waits for background service tasks, so work a job started has finished before
                // the result is printed and before the store is saved.
                ServiceTaskManager.WaitAll();
                Console.WriteLine(result);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + cyviRix.Framework.Exceptions.ErrorMessage.FullErrorMessage(e));
                return 1;
            }
            finally
            {
                // Because this runs in finally, the store is written even when the job threw. The
                // usage branch returns before the try, so it never saves.
                if (save != null) store.Save(save);
            }
        }

        private static string ConfigFolder()
        {
            // Walks up from the application base directory, one parent at a time, until a folder
            // holding src/Config is found. The program therefore finds the config from any output
            // folder below it.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "src", "Config"))) return Path.Combine(dir.FullName, "src", "Config");
            // Reached only after the root directory has been checked without a match.
            throw new DirectoryNotFoundException("src/Config not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Positional 0 is the measure name, 1 the patient uid, and 2 and 3 the start and end
        /// dates, read with DateTime.Parse under the current culture. Without --hint the document
        /// comes from CreateCat1Document, with absent option uids passed as Guid.Empty. With --hint
        /// the hint file's text goes to Cat1DocumentCreator, and --visit, --care-plan and
        /// --attachment-group are not read on that path.
        /// </summary>
        private static string Cat1(Run run)
        {
            // A name with no matching ListRuleMeasure returns a message rather than throwing.
            var rule = new ListRuleMeasureFactory(run.Context).FindFirst("Name = {0}", run.Positional(0));
            if (rule == null) return "No ListRuleMeasure named " + run.Positional(0);
            Cat1GeneratedDocument document;
            if (run.Option("--hint") == null)
            {
                // Without --cda-section a new, empty ListCDASection is passed rather than null.
                var cdaSection = run.Option("--cda-section") == null ? new ListCDASection() : new ListCDASectionFactory(run.Context).FindObject(new Guid(run.Option("--cda-section")));
                document = PQRSClientUtil.CreateCat1Document(run.Client, "CCD", cdaSection, run.Guid(1), run.OptionGuid("--visit"), rule.RuleMeasureUid,
                    run.OptionGuid("--care-plan"), run.OptionGuid("--attachment-group"), DateTime.Parse(run.Positional(2)), DateTime.Parse(run.Positional(3)));
            }
            else
            {
                var arguments = new Cat1DocumentCreationArguments(rule.RuleMeasureUid, "CCD", true, false)
                {
                    PatientUid = run.Guid(1),
                    StartDate = DateTime.Parse(run.Positional(2)),
                    EndDate = DateTime.Parse(run.Positional(3)),
                    CdaSectionUid = run.OptionGuid("--cda-section")
                };
                // --errors-as-html is read only here. It is listed in IsFlag so that Positional
                // does not swallow the argument after it.
                document = new Cat1DocumentCreator(run.Flag("--errors-as-html")).GenerateCat1Document(run.Context, arguments, File.ReadAllText(run.Option("--hint")));
            }
            // Any non-empty Errors text is printed in place of the document.
            return string.IsNullOrEmpty(document.Errors) ? document.Document : document.Errors;
        }

        private static string PatientReports(Run run)
        {
            PQRSClientUtil.GeneratePatientReports(run.Client, run.Guid(0));
            ServiceTaskManager.WaitAll();
            // Reads the batch's patient rows through a new ObjectContext on the same store, after
            // the wait above.
            var patients = new DocumentBatchPatientFactory(new ObjectContext(run.Store)).Find("DocumentBatchUid = {0}", run.Guid(0));
            // One line per patient: "uid first last: " followed by the error if there is one, else
            // the report length, else "no report". An error is shown even when a report also
            // exists.
            return string.Join(Environment.NewLine, patients.Select(p => string.Format("{0} {1} {2}: {3}", p.DocumentBatchPatientUid, p.FirstName, p.LastName,
                !string.IsNullOrEmpty(p.Error) ? "error: " + p.Error : p.PatientReportXml != null ? "report (" + p.PatientReportXml.Length + " characters)" : "no report")));
        }

        private static string BatchStatus(Run run)
        {
            // The model is disposed once the seven lines are joined and returned.
            using (var model = new DocumentBatchAggregateModel(run.Client.Server.DBContext, run.Guid(0)))
                return string.Join(Environment.NewLine, "Rule number: " + model.Aggregate_RuleNumber, "Started: " + model.Aggregate_StartDateTime,
                    "Duration: " + model.Aggregate_Duration, "Error: " + model.Aggregate_Error, "Status: " + model.Status, "App server: " + model.AppServer, "Running: " + model.Running);
        }

        private static string PatientList(Run run)
        {
            // Positionals 1 to 4 go through int.Parse, so text that is not a number throws
            // FormatException, which Main prints as an Error line. Positionals 5 to 8 are passed
            // as text. The output is nine header lines followed by one indented line per patient.
            using (var model = new DocumentBatchIndividualModel(run.Client.Server.DBContext, run.Guid(0), int.Parse(run.Positional(1)), int.Parse(run.Positional(2)),
                int.Parse(run.Positional(3)), int.Parse(run.Positional(4)), run.Positional(5), run.Positional(6), run.Positional(7), run.Positional(8)))
                return string.Join(Environment.NewLine, new[] { "Rule: " + model.RuleNumber + " " + model.CMSRuleNumber + " " + model.RuleDescription, "Period start: " + model.PeriodStartDate.ToString("yyyy-MM-dd"),
                    "Population: " + model.Population, "Denominator: " + model.Denominator, "Numerator: " + model.Numerator, "Denominator exclusions: " + model.DenominatorExclusions,
                    "Denominator exceptions: " + model.DenominatorExceptions, "Numerator exclusions: " + model.NumeratorExclusions, "Sub title: " + model.SubTitle + " " + model.SubHeading }
                    .Concat(model.Patients.Select(p => string.Format("  {0} ({1}) {2}", p.PatientName, p.PatientUid, p.PatientReportStatus))));
        }

        /// <summary>A new aggregate batch generated in the background; its uid and summary HTML, or its error.</summary>
        private static string Aggregate(Run run)
        {
            // The uid comes back before the batch has finished; WaitAll lets it complete before
            // its summary is read.
            var uid = PQRSClientUtil.GenerateAggregateAsync(run.Context, run.Positional(0), run.Client, run.Parameters());
            ServiceTaskManager.WaitAll();
            // When GetAggregateHmtl returns null, the batch row's Aggregate_Error is read through
            // a new ObjectContext and printed instead.
            return uid + Environment.NewLine + (PQRSClientUtil.GetAggregateHmtl(run.Client, uid) ?? new DocumentBatchFactory(new ObjectContext(run.Store)).FindObject(uid).Aggregate_Error);
        }

        /// <summary>
        /// Positional 0 must be exactly "PQRS" or "MUII", 1 is the patient uid, and 4 and 5 are
        /// passed on as the given text.
        /// </summary>
        private static string PatientReport(Run run)
        {
            // The dates are parsed before the kind is checked, so a bad date throws even when the
            // kind is unknown.
            DateTime start = DateTime.Parse(run.Positional(2)), end = DateTime.Parse(run.Positional(3));
            switch (run.Positional(0))
            {
                case "PQRS": return new PQRSPatientMisc().GenerateIntermediatePatientReportXml(run.Guid(1), start, end, run.Positional(4), run.Positional(5));
                case "MUII": return new MUIIPatientMisc().GenerateIntermediatePatientReportXml(run.Guid(1), start, end, run.Positional(4), run.Positional(5));
                default: return "The kind is PQRS or MUII";
            }
        }

        /// <summary>One command's arguments and its object context.</summary>
        private class Run
        {
            /// <summary>
            /// The command's arguments without its name. Options, flags and positionals are all
            /// found by scanning this list again on each call.
            /// </summary>
            private readonly List<string> arguments;

            public Run(DataStore store, List<string> arguments)
            {
                this.arguments = arguments;
                Store = store;
                // Context and Client are built once per Run, and both rest on the same store.
                Context = new ObjectContext(store);
                Client = new ClientRuntimeContext(new ApplicationServer(new DBContext(store)));
            }

            /// <summary>The EHR client's runtime context, talking to the stand-in server on the same store.</summary>
            public IClientRuntimeContext Client { get; }

            public DataStore Store { get; }
            public ObjectContext Context { get; }

            /// <summary>
            /// Gives the argument right after the option's first occurrence, or null when the
            /// option is absent or last. The value is not checked: "--hint --xml" yields "--xml".
            /// </summary>
            public string Option(string name)
            {
                var index = arguments.IndexOf(name);
                return index >= 0 && index + 1 < arguments.Count ? arguments[index + 1] : null;
            }

            /// <summary>
            /// True if the exact text appears anywhere, including as another option's value.
            /// </summary>
            public bool Flag(string name) => arguments.Contains(name);

            /// <summary>
            /// A missing option gives Guid.Empty, while a present but malformed value throws
            /// FormatException.
            /// </summary>
            public Guid OptionGuid(string name) => Option(name) == null ? System.Guid.Empty : new Guid(Option(name));

            /// <summary>
            /// Rebuilds the positional list on every call. Each argument starting with "--" is
            /// skipped, and so is the one after it, unless that one also starts with "--" or the
            /// option is in IsFlag. For [M, P, --hint, h.xml, --errors-as-html, 2020-01-01,
            /// 2020-12-31], h.xml is consumed and the result is M, P, 2020-01-01, 2020-12-31.
            /// </summary>
            public string Positional(int index)
            {
                var positional = new List<string>();
                for (var i = 0; i < arguments.Count; i++)
                {
                    if (arguments[i].StartsWith("--")) { if (i + 1 < arguments.Count && !arguments[i + 1].StartsWith("--") && !IsFlag(arguments[i])) i++; continue; }
                    positional.Add(arguments[i]);
                }
                // The index counts from 0 but the message counts from 1: Positional(3) with only
                // three positionals reports "Missing argument 4".
                if (index >= positional.Count) throw new ArgumentException("Missing argument " + (index + 1));
                return positional[index];
            }

            /// <summary>
            /// Text that is not a guid throws FormatException from the Guid constructor.
            /// </summary>
            public Guid Guid(int index) => new Guid(Positional(index));

            /// <summary>The NAME=VALUE arguments.</summary>
            public NameValueCollection Parameters()
            {
                var parameters = new NameValueCollection();
                // Every argument that does not start with "--" and contains "=" is split at its
                // first "=", so "a=b=c" gives name a and value "b=c". This includes option values
                // and positionals. A repeated name keeps its last value, because the indexer
                // replaces.
                foreach (var argument in arguments.Where(a => !a.StartsWith("--") && a.Contains("=")))
                    parameters[argument.Substring(0, argument.IndexOf('='))] = argument.Substring(argument.IndexOf('=') + 1);
                return parameters;
            }

            /// <summary>
            /// Only these two options take no value; any other "--name" is taken to consume the
            /// next argument.
            /// </summary>
            private static bool IsFlag(string name) => name == "--errors-as-html" || name == "--xml";
        }
    }
}
