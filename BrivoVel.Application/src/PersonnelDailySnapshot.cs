/*
 * Groups six record arrays with an optional company string. Every array starts empty rather than
 * null, so readers can enumerate them at once unless a caller assigns null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BrivoVel.Application.PersonnelDailyModel;
using BrivoVel.Application.PersonnelPayrollModel;
namespace BrivoVel.Application
{
	public sealed class PersonnelDailySnapshot : IDisposable
	{
		public string? Company { get; set; }
		public Personel[] Personel { get; set; } = Array.Empty<Personel>();
		public PersonelBordroSabitleri[] PersonelBordroSabitleri { get; set; } = Array.Empty<PersonelBordroSabitleri>();
		public PersonelCalismaMain[] PersonelCalismaMain { get; set; } = Array.Empty<PersonelCalismaMain>();
		public PersonelCalisma[] PersonelCalisma { get; set; } = Array.Empty<PersonelCalisma>();
		public PersonelVardiya[] PersonelVardiya { get; set; } = Array.Empty<PersonelVardiya>();
		public PersonelDevamKontrolMerkezKayitlari[] PersonelDevamKontrolMerkezKayitlari { get; set; } = Array.Empty<PersonelDevamKontrolMerkezKayitlari>();

		/// <summary>
		/// Dispose releases nothing, so wrapping a snapshot in using has no effect.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
