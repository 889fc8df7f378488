/*
 * Decides whether a communication matrix update may go ahead by comparing the format and version
 * of the old and new user files. The constructor builds a per-format table of version
 * compatibility groups once. IsUpdatePossible runs the version check and sends a message through
 * sendMessageDelegate when the check fails. The check reads the first top node of each matrix's
 * Root and strips AUTOSAR version suffixes. It then rejects a format change, accepts "FIBEX+"
 * without further checks, and otherwise requires both versions to fall in one group of the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter
{
    internal class ComMatrixFileUpdateSupporter : AbstractUpdateSupporter
    {
        /// <summary>
        /// Maps a file format name to its groups of versions; an update passes only when the old
        /// and new versions share one group.
        /// </summary>
        private readonly IDictionary<string, ICollection<ICollection<string>>> compatibleComClusterClasses;

        public ComMatrixFileUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject) : base(updateSupporterParameterObject)
        {
            compatibleComClusterClasses = GetCompatibleUpdateClasses();
        }

        /// <summary>
        ///     This method checks the ComMatrix (fileVersion etc).
        /// </summary>
        internal bool IsUpdatePossible()
        {
            //ComMatrix-version check
            if (!FileVersionsAreCompliant())
            {
                // By this point the check may already have sent a more specific message (format
                // changed or related versions), so two messages can be sent for one failure.
                sendMessageDelegate(MessageIDList.FC_COMMATRIXFILEVERSIONNOTSUPPORTED, MessagePriority.Standard, this);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Versions in one inner array count as compatible with each other: FIBEX "1.2.0" to
        /// "1.2.0a" passes, while "1.2.0" to "2.0.1" fails. Formats absent here, other than
        /// "FIBEX+", always fail.
        /// </summary>
        private static IDictionary<string, ICollection<ICollection<string>>> GetCompatibleUpdateClasses()
        {
            var collection = new Dictionary<string, ICollection<ICollection<string>>>();
            var fibex1 = new[] { "1.1.5a", "1.2.0", "1.2.0a" };
            var fibex2 = new[] { "2.0.0b", "2.0.0d", "2.0.0e", "2.0.1" };
            var fibex3 = new[] { "3.0.0", "3.1.0" };
            var fibexList = new[] { fibex1, fibex2, fibex3 };
            var autosar3 = new[] { "3.1.4", "3.2.1", "3.2.2" };
            var autosar4 = new[] { "4.0.3", "4.1.1" };
            var autosarList = new[] { autosar3, autosar4 };
            collection.Add("FIBEX", fibexList);
            collection.Add("AUTOSAR", autosarList);
            return collection;
        }

        private bool FileVersionsAreCompliant()
        {
            // for one user file there can only be one entry
            var oldUserFile = kMatrixEntitiesOld.Root.TopNodes.First();
            // First() throws when a matrix Root has no top node.
            var newUserFile = kMatrixEntitiesNew.Root.TopNodes.First();

            var fileFormat = kMatrixEntitiesOld.Root.Data.ECUNetworkFileFormat.GetValue(oldUserFile);
            var oldFileVersion = RemoveManufacturerExtension(kMatrixEntitiesOld.Root.Data.ECUNetworkFileVersion.GetValue(oldUserFile), fileFormat);
            var newFileFormat = kMatrixEntitiesNew.Root.Data.ECUNetworkFileFormat.GetValue(newUserFile);
            var newFileVersion = RemoveManufacturerExtension(kMatrixEntitiesNew.Root.Data.ECUNetworkFileVersion.GetValue(newUserFile), newFileFormat);

            // The format is compared before any version, so a format change fails whatever the
            // versions are; a null old format would throw here.
            if (!fileFormat.Equals(newFileFormat))
            {
                sendMessageDelegate(MessageIDList.FC_COMMATRIXFILEFORMATCHANGED, MessagePriority.Standard, this, fileFormat);
                return false;
            }

            //If FIBEX version is used, simply go over.
            if (fileFormat.Equals("FIBEX+"))
            {
                return true;
            }

            // An unknown format returns false without a message of its own, leaving only the
            // generic message from IsUpdatePossible.
            if (compatibleComClusterClasses.ContainsKey(fileFormat))
            {
                var compatibleClasses = compatibleComClusterClasses[fileFormat];
                var isTransition = compatibleClasses.Any(compatibleClass => compatibleClass.Contains(oldFileVersion) && compatibleClass.Contains(newFileVersion));

                if (isTransition)
                {
                    return true;
                }

                // Joins every version from the groups holding the old version into one
                // space-separated string: old "3.0.0" gives "3.0.0 3.1.0". The string is empty
                // when the old version is in no group.
                var compColString = compatibleClasses.Where(collection => collection.Contains(oldFileVersion))
                    .SelectMany(collection => collection).Aggregate(string.Empty, (current, ver) => current + ver + " ");
                compColString = compColString.TrimEnd(' ');

                sendMessageDelegate(MessageIDList.FC_RELATEDCOMMATRIXFILEVERSIONSTATUS, MessagePriority.Standard, this, fileFormat, compColString);
            }
            return false;
        }

        private string RemoveManufacturerExtension(string rawVersion, string format)
        {
            // AUTOSAR versions keep only their first five characters, so "4.0.3" followed by any
            // suffix becomes "4.0.3" and can match the table.
            if (format.Equals("AUTOSAR"))
            {
                //Remove potential AUTOZIGxyz manufacturer extension, as it has no content-related meaning.
                return rawVersion.Length <= 5 ? rawVersion : rawVersion.Substring(0, 5);
            }

            /* We've tried it with FIBEX as well, but then there would be two FIBEX versions, for which recent tools use 
             * the same integer value due to backwards-compatibility (though not being actually compatible themselves).
             */
            return rawVersion;
        }
    }
}
