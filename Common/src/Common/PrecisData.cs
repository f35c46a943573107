/*
 * Collects named sections of non-blank text items under a title and renders them as plain text or
 * as a PDF. AddSection fills a dictionary keyed by section name. The first text or line request
 * builds a Strings object once and sets a flag that makes later AddSection calls throw, so every
 * section must be added before text output is read. The PDF path builds a MigraDoc document from
 * the same dictionary, saves it to a temporary file and returns its bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;

namespace Common
{
    public class PrecisData
    {
        /// <summary>
        /// Maps each section name to its non-blank items. Empty sections are never stored, so
        /// Invalid means no section had content.
        /// </summary>
        private readonly Dictionary<string, string[]> _precis;
        private string _title;
        private string _asText;
        private Strings _strings;
        private bool _finshedAppending;

        public PrecisData(string title)
        {
            _precis = new Dictionary<string, string[]>();
            Title = title;
        }
        public string Title { get { return _title; } private set { SetTitle(value); } }
        public string EncounterDate { get; set; }
        public string Patient { get; set; }
        public bool Invalid { get { return !_precis.Any(); } }
        public string AsText { get { return BuildText(); } }
        public IEnumerable<string> AsLines { get { return BuildLines(); } }

        /// <summary>
        /// Blank items are dropped and a section left empty is skipped. A repeated section name
        /// makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void AddSection(string sectionName, IEnumerable<string> items)
        {
            if (_finshedAppending) throw new InvalidOperationException("Cannot append data after generating precis");
            _asText = null;
            var precis = items.Where(IsNotEmpty).ToArray();
            if (precis.Length == 0) return;
            _precis.Add(sectionName, precis);
        }

        /// <summary>
        /// The temporary PDF is deleted in finally, even if reading it fails.
        /// </summary>
        public byte[] AsPdfBinary()
        {
            var pdfFilename = CreatePdfFile();
            try
            {
                return pdfFilename.ConvertFileToBinary();
            }
            finally
            {
                File.Delete(pdfFilename);
            }
        }

        private string CreatePdfFile()
        {
            var document = CreateDocument();
            var section = document.AddSection();

            section.AddParagraph(Title, "MainTitle");
            section.AddParagraph(EncounterDate);

            foreach (var titleAndPrecis in _precis)
            {
                section.AddParagraph(titleAndPrecis.Key, "SectionTitle");

                // ContinuePreviousList is false for each section's first item, so every section
                // starts its own bullet list.
                for (var i = 0; i < titleAndPrecis.Value.Length; i++)
                {
                    var listInfo = new ListInfo { ContinuePreviousList = i > 0, ListType = ListType.BulletList1 };
                    var paragraph = section.AddParagraph(titleAndPrecis.Value[i], "BulletList");
                    paragraph.Format.ListInfo = listInfo;
                }
            }

            var pdfRenderer = new PdfDocumentRenderer { Document = document };
            pdfRenderer.RenderDocument();
            var pdfFilename = FileUtils.GetFullTempFileName();
            pdfRenderer.PdfDocument.Save(pdfFilename);
            return pdfFilename;
        }

        private static Document CreateDocument()
        {
            var document = new Document();

            var mainTitle = document.AddStyle("MainTitle", "Normal");
            mainTitle.Font.Name = "Tahoma";
            mainTitle.Font.Size = 12;
            mainTitle.Font.Bold = true;
            mainTitle.ParagraphFormat.SpaceBefore = 6;
            mainTitle.ParagraphFormat.SpaceAfter = 6;

            // Inherits MainTitle's Tahoma bold font and 6-point spacing, but is 10 point and
            // italic.
            var sectionTitle = document.AddStyle("SectionTitle", "MainTitle");
            sectionTitle.Font.Size = 10;
            sectionTitle.Font.Italic = true;

            var bulletList = document.AddStyle("BulletList", "Normal");
            bulletList.ParagraphFormat.LeftIndent = "1cm";
            // The negative first-line indent creates a hanging indent: the first line starts 0.5
            // cm left of the wrapped lines.
            bulletList.ParagraphFormat.FirstLineIndent = "-0.5cm";

            return document;
        }

        private static bool IsNotEmpty(string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        private string BuildText()
        {
            if (_asText != null)
                return _asText;

            BuildStrings();
            _asText = _strings.AsText();

            return _asText;
        }

        private IEnumerable<string> BuildLines()
        {
            BuildStrings();
            return _strings.AsLines;
        }

        /// <summary>
        /// Runs once. It writes the title plus "...", then for each section a new line, "Name: "
        /// and each item followed by ". " (for example "Meds: Aspirin. "), and finally a closing
        /// line.
        /// </summary>
        private void BuildStrings()
        {
            if (_strings != null) return;

            _finshedAppending = true;
            _strings = new Strings();
            _strings.AddText(string.Format("{0}...", Title));

            foreach (var titleAndPrecis in _precis)
            {
                _strings.AddLine();
                _strings.AddText(titleAndPrecis.Key + ": ");
                foreach (var item in titleAndPrecis.Value)
                {
                    _strings.AddText(string.Format("{0}. ", item));
                }
            }
            _strings.AddLine();
        }

        private void SetTitle(string title)
        {
            _title = string.IsNullOrEmpty(title) ? "Text summary" : title;
        }
    }
}
