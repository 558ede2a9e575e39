/*
 * Turns a failed EF Core save into text: the message, each affected entity's ToString, then up to
 * two levels of inner exception messages.
 */
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace Pelridex.PoemsApp.EF
{
	public static class DataExceptionExtenstions
	{
		public static string ToErrorsText(this DbUpdateException ex)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(ex.Message);

			foreach (var entry in ex.Entries)
			{
				sb.AppendLine(entry.Entity.ToString());
			}

			var ie = ex.InnerException;
			if (ie != null)
			{
				sb.AppendLine(ex.InnerException.Message);
				// The second inner level is indented two spaces.
				if (ie.InnerException != null)
					sb.AppendLine("  " + ie.InnerException.Message);
			}
			return sb.ToString();
		}


	}
}
