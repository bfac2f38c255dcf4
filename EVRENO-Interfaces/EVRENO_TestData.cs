using System;

namespace EVRENO.Contracts
{
	/// <summary>
	/// Stellt die Daten aller Teilnehmer der letzen Testserie bereit
	/// </summary>
	public class EVRENO_TestData
	{
		/// <summary>
		/// Der Name des Testes
		/// </summary>
		public string Name;

		/// <summary>
		/// Eine Beschreibung des Testes
		/// </summary>
		public string Beschreibung;

		/// <summary>
		/// Der Zeitpunkt an dem der Test veröffentlicht wird
		/// </summary>
		public DateTime PublishDate;
		
		/// <summary>
		/// Enthält die Studentenkennungen
		/// (Index entspricht jeweils von der Position in TestDataSet.[Versuche/Punkte])
		/// </summary>
		public string[] TeilnehmerKennungen;

		/// <summary>
		/// Enthällt das Datum des jeweiligen Versuches
		/// (Index entspricht jeweils von der Position in TestDataSet.[Versuche/Punkte])
		/// </summary>
		public DateTime[] VersuchDatum;


		/// <summary>
		/// Enthällt die Aufgaben Namen
		/// </summary>
		public string[] AufgabenNamen;

		/// <summary>
		/// Hierin sind die Testdaten vorhanden.
		/// </summary>
		public TestDataSet[] Data;
	}
}
