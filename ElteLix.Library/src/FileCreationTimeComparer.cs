/*
 * Orders FileInfo objects by creation time through the non-generic IComparer; any argument that is
 * not a FileInfo, including null, raises an ArgumentException naming that argument.
 */
using System;
using System.Collections;
using System.IO;

using ElteLix.Library.Properties;

namespace ElteLix.Library {
	/// <summary>
	/// compares two fileinfo objects on their creation time
	/// </summary>
	public sealed class FileCreationTimeComparer : IComparer
	{
		#region ctor
		public FileCreationTimeComparer()
		{
		}
		#endregion

		#region methods
		public int Compare( object x, object y )
		{
			FileInfo
				fix = x as FileInfo,
				fiy = y as FileInfo;
			if( null == fix )
			{
				throw( new ArgumentException( SR.ExpectedFileInfoInstance, "x" ) );
			}
			if( null == fiy )
			{
				throw( new ArgumentException( SR.ExpectedFileInfoInstance, "y" ) );
			}

			// A negative result means x was created earlier, so sorting with this comparer puts
			// the oldest file first.
			return( DateTime.Compare( fix.CreationTime, fiy.CreationTime ) );
		}
		#endregion
	}
}
