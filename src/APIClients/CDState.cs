/*
 * Lists three change kinds, add, update and delete, as enum values.
 */
namespace AzureCatalogSynchLib.APIClients
{
	public enum CDState
	{
		Add,
		Update,
		Delete
	}
}
