/*
 * Declares ActionCode, the numeric codes for kinds of change: general update, updated, added,
 * removed, metadata update and mesh id update.
 */
using LinkTrak;

namespace MeshInterface
{
	/// <summary>
	/// MeshControl
	/// </summary>
	public class MeshControl
    {
        /// <summary>
        /// ActionCode
        /// </summary>
        public enum ActionCode : int
        {
            GeneralUpdate = 0,
            Updated = 1,
            Added = 2,
            Removed = 3,
            MetadataUpdate = 4,
            MeshIdUpdated = 5
        }
    }
}
