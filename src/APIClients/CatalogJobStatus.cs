/*
 * Lists job states; NotFound is value zero and so the default.
 */
namespace AzureCatalogSynchLib.APIClients
{
	public enum CatalogJobStatus
	{
		NotFound,
		Initiated,
		Queued,
		Failed,
        Started,
		Finished
	}
}
