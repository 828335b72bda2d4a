/*
 * Packs a document's store ID, document ID and name into one filename string, and unpacks it
 * again. ToFilename writes SERVER_PREFIX, the two GUIDs and the name, with '|' between them, after
 * stripping unsupported characters from the name. FromFilename removes the prefix when present,
 * splits on '|' and parses the pieces in order. A missing or unparsable ID is left as Guid.Empty,
 * and a missing name is left as an empty string.
 */
using System;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// Name format is SERVER_PREFIX, then DraroTecID, '|', DocumentID, '|', the stripped document
    /// name.
    /// </summary>
    public class DocStoreEncodedFilename
    {
        public static readonly string SERVER_PREFIX = "&#*RSERVER*#&";

        private static readonly char SEPARATOR = '|';

        public Guid DraroTecID { get; set; }

        public Guid DocumentID { get; set; }

        public string DocumentName { get; set; }

        public DocStoreEncodedFilename(Guid draroTecID, Guid documentID, string documentName)
        {
            DraroTecID = draroTecID;
            DocumentID = documentID;
            DocumentName = documentName;
        }

        public static DocStoreEncodedFilename FromFilename(string filename)
        {
            if (IsServerFilename(filename))
            {
                // The prefix test ignores case, so the prefix is removed by its length rather than
                // by matching its text.
                filename = filename.Remove(0, SERVER_PREFIX.Length);
            }

            // Empty pieces are dropped, and only the third piece is kept as the name, so a name
            // that contains '|' is cut at its first '|'.
            var pieces = filename.Split(new[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);

            Guid draroTecID = Guid.Empty;
            Guid documentID = Guid.Empty;
            string documentName = string.Empty;

            if (pieces.Length >= 1)
            {
                var encodedDraroTecID = pieces[0];
                // On failure, TryParse sets the out value to Guid.Empty, so a bad ID piece gives
                // an empty ID rather than an exception.
                Guid.TryParse(encodedDraroTecID, out draroTecID);
            }
            if (pieces.Length >= 2)
            {
                var encodedDocumentID = pieces[1];
                Guid.TryParse(encodedDocumentID, out documentID);
            }
            if (pieces.Length >= 3)
            {
                var encodedDocumentName = pieces[2];
                documentName = string.IsNullOrEmpty(encodedDocumentName) ? encodedDocumentName : SelvaRia.FileUtils.RemoveUsersFromWindowsTeleportFilename(encodedDocumentName);
            }

            return new DocStoreEncodedFilename(draroTecID, documentID, documentName);
        }

        public static bool IsServerFilename(string filename)
        {
            // The match is case-insensitive under the current culture, so the prefix is found
            // whatever the case of its letters.
            return !string.IsNullOrEmpty(filename) && filename.StartsWith(SERVER_PREFIX, StringComparison.CurrentCultureIgnoreCase);
        }

        public string ToFilename()
        {
            var strippedName = SelvaRia.FileUtils.StripUnsupportedCharactersFromFilename(this.DocumentName);
            // GUIDs print in the default hyphenated form, so IDs a and b with the name "x" give
            // SERVER_PREFIX + a + "|" + b + "|x".
            return $"{SERVER_PREFIX}{DraroTecID}{SEPARATOR}{DocumentID}{SEPARATOR}{strippedName}";
        }
    }
}
