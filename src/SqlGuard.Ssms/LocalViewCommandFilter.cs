/*
 * Sits at the head of one query editor's command chain and checks SQL before SSMS executes it. On
 * the execute command it reads the window caption to find the connection, takes the selection or
 * the whole buffer, and runs the rule engine. On any warning or critical finding it shows a modal
 * WarningDialog. The user's decision either consumes the command, lets it run, or lets it run and
 * adds the findings to a per-connection bypass set. Every other command is forwarded to the next
 * target, and so is the execute command after analysis or after any exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using SqlGuard.Core.Configuration;
using SqlGuard.Core.Connections;
using SqlGuard.Core.Engine;
using SqlGuard.Core.Parsing;
using SqlGuard.Core.Rules;

namespace SqlGuard.Ssms
{
    internal class LocalViewCommandFilter : IOleCommandTarget
    {
        private readonly IOleCommandTarget? _nextTarget;
        private readonly IVsTextView _textView;
        private readonly IVsWindowFrame _frame;
        private readonly IRuleEngine _ruleEngine;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Keys of findings the user chose to ignore, built as RuleId and affected object joined by
        /// '|'. They are kept only while the connection identity stays the same.
        /// </summary>
        private readonly HashSet<string> _sessionBypass = new HashSet<string>();
        /// <summary>
        /// Starts empty, so the first execution with a parsed identity logs a change and clears the
        /// set, which is still empty.
        /// </summary>
        private string _lastConnectionIdentity = "";

        // Group: 52692960-56BC-4989-B5D3-94C47A513E8D
        private static readonly Guid ExecuteCommandGroup = new Guid("52692960-56BC-4989-B5D3-94C47A513E8D");
        private const uint ExecuteCommandId = 1u;

        public LocalViewCommandFilter(IVsTextView textView, IVsWindowFrame frame)
        {
            _textView = textView;
            _frame = frame;

            // Adds us to the head of the command chain
            _textView.AddCommandFilter(this, out _nextTarget);

            // Settings are read from settings.json in the SqlGuard application-data folder. Load
            // is called on every execution, so edits apply to the next query.
            _settingsManager = new JsonSettingsManager(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SqlGuard",
                    "settings.json"));

            // One engine per filter, built with a ScriptDom parser and every rule in the catalog.
            _ruleEngine = new RuleEngine(
                new ScriptDomSqlParser(),
                RuleCatalog.AllRules,
                new SentryLogger("RuleEngine"));
        }

        /// <summary>
        /// Status queries go straight to the next target; this filter never changes a command's
        /// state.
        /// </summary>
        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            if (_nextTarget == null)
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;

            return _nextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Intercept Execute Query (Ctrl+E / F5)
            if (pguidCmdGroup == ExecuteCommandGroup && nCmdID == ExecuteCommandId)
            {
                try
                {
                    string caption = GetActiveCaptionText();
                    string identity = ConnectionIdentity.ParseFromCaption(caption);

                    // A changed identity means a different connection, so bypasses granted for the
                    // old one are dropped before analysis.
                    if (identity != _lastConnectionIdentity)
                    {
                        DiagLog.Write($"LocalViewCommandFilter: connection identity '{_lastConnectionIdentity}' -> '{identity}', session bypass cleared");
                        _sessionBypass.Clear();
                        _lastConnectionIdentity = identity;
                    }

                    string serverName, databaseName;
                    // The return value is not checked; the out values go to the dialog as they
                    // are.
                    ConnectionIdentity.TryParseServerAndDatabase(caption, out serverName, out databaseName);

                    string sql = GetActiveText();
                    // The context holds the same HashSet instance, so the engine sees keys added
                    // by earlier executions.
                    var context = new RuleContext
                    {
                        Settings = _settingsManager.Load(),
                        SessionBypassKeys = _sessionBypass
                    };

                    var result = _ruleEngine.Analyze(sql, context);

                    // A result with neither flag set runs the query without a dialog.
                    if (result.HasCritical || result.HasWarning)
                    {
                        var dlg = new WarningDialog(result, serverName, databaseName);
                        DialogOwnerHelper.TrySetSsmsAsOwner(dlg);
                        dlg.ShowDialog();

                        // Dialog ostrzezenia pokazany - licznik dla promptu oceny (nigdy nie blokuje).
                        try { RatingPrompt.RecordWarningShown(); }
                        catch (Exception exWarn) { DiagLog.WriteEx("RatingPrompt.RecordWarningShown", exWarn); }

                        // Returning S_OK without forwarding makes the shell treat the command as
                        // handled, so the query does not run.
                        if (dlg.Decision == WarningDialogDecision.Cancel)
                        {
                            return VSConstants.S_OK; // Consume command
                        }

                        // Every affected object of every result is bypassed. For example, rule R
                        // with objects A and B adds 'R|A' and 'R|B'. The query then runs just as
                        // with a plain Run.
                        if (dlg.Decision == WarningDialogDecision.RunAndIgnoreForSession)
                        {
                            foreach (var res in result.Results)
                            {
                                foreach (var obj in res.AffectedObjects)
                                {
                                    _sessionBypass.Add(res.RuleId + "|" + obj);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading text or analysing it is reported, and the query
                    // still runs, because control falls through to forwarding.
                    SentryService.Capture(ex, "LocalViewCommandFilter.Exec");
                }
            }

            // Without a next target, the command is reported as unsupported rather than executed
            // here.
            if (_nextTarget == null)
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;

            return _nextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        /// <summary>
        /// Odczytuje Caption aktualnego okna bez dotykania bufora tekstowego.
        /// </summary>
        private string GetActiveCaptionText()
        {
            if (_frame == null)
                return "";

            // 1) Caption edytora zapytania SSMS - VSFPROPID_EditorCaption.
            object captionObj;
            // The editor caption is used only when it yields a non-empty identity. Otherwise the
            // general caption is returned even if it holds no identity, and an empty string is
            // returned when both reads fail.
            if (_frame.GetProperty((int)__VSFPROPID.VSFPROPID_EditorCaption, out captionObj) == 0)
            {
                var editCaption = captionObj as string;
                if (editCaption != null
                    && !string.IsNullOrEmpty(ConnectionIdentity.ParseFromCaption(editCaption)))
                {
                    return editCaption;
                }
            }

            // 2) Fallback - ogolny Caption, VSFPROPID_Caption.
            object frameCaptionObj;
            if (_frame.GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out frameCaptionObj) == 0)
            {
                var frameCaption = frameCaptionObj as string;
                if (frameCaption != null)
                    return frameCaption;
            }

            return "";
        }

        /// <summary>
        /// Reads the active text from IVsTextView.
        /// Priority: explicit selection (IVsTextView.GetSelection) > full IVsTextLines buffer.
        /// </summary>
        private string GetActiveText()
        {
            // A failed buffer read throws; Exec catches the exception and lets the query run
            // unchecked.
            int hrBuffer = _textView.GetBuffer(out IVsTextLines buffer);

            if (hrBuffer != VSConstants.S_OK || buffer == null)
            {
                throw new InvalidOperationException($"IVsTextView.GetBuffer failed (hr=0x{hrBuffer:X8})");
            }

            int startLine, startCol, endLine, endCol;
            // Try to read exact user selection first
            if (_textView.GetSelection(out startLine, out startCol, out endLine, out endCol) == VSConstants.S_OK)
            {
                // If selection is empty (cursor position), fall through to full buffer
                if (startLine != endLine || startCol != endCol)
                {
                    // Normalize selection so start is always before end
                    if (startLine > endLine || (startLine == endLine && startCol > endCol))
                    {
                        // A selection made upwards has its anchor after the caret. For example,
                        // start (5,3) and end (2,0) are swapped to (2,0) and (5,3).
                        int tempLine = endLine, tempCol = endCol;
                        endLine = startLine; endCol = startCol;
                        startLine = tempLine; startCol = tempCol;
                    }

                    int lenStart, lenEnd;
                    if (buffer.GetLengthOfLine(startLine, out lenStart) == VSConstants.S_OK &&
                        buffer.GetLengthOfLine(endLine, out lenEnd) == VSConstants.S_OK)
                    {
                        // Columns are clamped to the line lengths so GetLineText gets a range
                        // inside the buffer. If any length or text read fails, the whole buffer is
                        // used instead.
                        endCol = Math.Min(endCol, lenEnd);
                        startCol = Math.Min(startCol, lenStart);

                        string selText;
                        if (buffer.GetLineText(startLine, startCol, endLine, endCol, out selText) == VSConstants.S_OK)
                        {
                            return selText ?? "";
                        }
                    }
                }
            }

            // Fallback to full buffer
            int lineCount, totalLen;
            // GetLastLineIndex gives the index of the last line and that line's length, so reading
            // from (0,0) to that point covers the whole buffer.
            int hrLastLines = buffer.GetLastLineIndex(out lineCount, out totalLen);
            if (hrLastLines != VSConstants.S_OK)
            {
                throw new InvalidOperationException($"IVsTextLines.GetLastLineIndex failed (hr=0x{hrLastLines:X8})");
            }

            string fullText;
            int hrLineText = buffer.GetLineText(0, 0, lineCount, totalLen, out fullText);
            if (hrLineText != VSConstants.S_OK)
            {
                throw new InvalidOperationException($"IVsTextLines.GetLineText (full buffer) failed (hr=0x{hrLineText:X8})");
            }

            return fullText ?? "";
        }

    }
}
