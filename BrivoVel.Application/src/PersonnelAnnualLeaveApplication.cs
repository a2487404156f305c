/*
 * Works out annual leave for a calendar year. Seniority counts whole years of service, Entitlement
 * turns that count into a day allowance, and Used counts a leave record's days toward the year.
 * Each year-based method first rejects years outside 2000–2100.
 */
using System;
namespace BrivoVel.Application
{
	public sealed record PersonnelAnnualLeaveCommand(
		int Year,
		string Scope,
		string? Version
	);
	public static class PersonnelAnnualLeaveRules
	{
		public static void ValidateYear(int year)
		{
			if (year < 2000 || year > 2100)
			{
				throw new ArgumentException("Lütfen geçerli bir yıl seçin (2000–2100).");
			}
		}
		public static int Seniority(DateTime? start, DateTime? departure, int year)
		{
			ValidateYear(year);

			if (start == null)
			{
				return 0;
			}

			// Service ends at 31 December of the year, or at an earlier departure date.
			DateTime periodEnd = new DateTime(year, 12, 31);

			if (departure != null && departure.Value < periodEnd)
			{
				periodEnd = departure.Value;
			}

			if (start.Value > periodEnd)
			{
				return 0;
			}

			double totalDays = (periodEnd - start.Value).TotalDays;

			// Dividing by 365.25 and truncating gives whole years. For example, a start of
			// 2015-01-01 and a year of 2020 gives 2191 days, which becomes 5 years.
			return (int)(totalDays / 365.25);
		}
		/// <summary>
		/// 1–5 years give 14 days, 6–14 give 20, and 15 or more give 26.
		/// </summary>
		public static int Entitlement(int years)
		{
			if (years <= 0)
			{
				return 0;
			}

			if (years <= 5)
			{
				return 14;
			}

			if (years < 15)
			{
				return 20;
			}

			return 26;
		}
		public static decimal Used(
			int year,
			DateTime? start,
			DateTime? end,
			decimal? days,
			bool? annual,
			bool? sick)
		{
			ValidateYear(year);

			DateTime yearStart = new DateTime(year, 1, 1);
			DateTime yearEnd = new DateTime(year, 12, 31, 23, 59, 59);

			// A null flag fails both checks, so the record counts as zero.
			if (annual == true && sick == false)
			{
				// A null date compares false, so only a non-null date inside the year counts.
				bool inRange =
					(start >= yearStart && start <= yearEnd) ||
					(end >= yearStart && end <= yearEnd);

				if (inRange)
				{
					return days ?? 0;
				}
			}

			return 0;
		}
	}
}
