/*
 * Names absence reasons; Unspecified is value zero, the enum's default.
 */
namespace AzureCatalogSynchLib.APIClients
{
	public enum CatalogAppointmentAbsence
	{
		Unspecified,
		Meeting,
		Lunch,
		FinishedWorkday,
		Sick,
		Vacation,
		Leave,
		Other,
	}
}
