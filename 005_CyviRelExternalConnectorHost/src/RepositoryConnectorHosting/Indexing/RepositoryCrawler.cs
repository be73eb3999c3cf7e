using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyviRel.Common.Types;

using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Indexing;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Indexing
{
	/// <summary>
	/// Acts as an <see cref="IRepositoryCrawler"/> and as a state machine.
	/// </summary>
	public sealed class RepositoryCrawler: CustomCrawler<RepositoryCrawlerPosition>,
		IRepositoryCrawler
	{

		/// <summary>
		/// Maximum changes we fetch and cache at a time from Delta, Full crawler by default retruns all the objects at the same time and it is up to the FullCrawler 
		/// implementation to decide whether to cache them or not.
		/// </summary>
		private const int CachedResultLimit = 2000;

		/// <summary>
		/// If the modification time of an object is within this period from the start time of the previous
		/// crawling, we consider the object likely unmodified since it was last crawled.
		/// The custom crawler doesn't provide any information about unmodified objects, so they must be
		/// re-indexed to ensure that their status are up to date in the index.
		/// </summary>
		private const int ModifiedCheckGranularityInMinutes = 3;

		/// <summary>
		/// Refrence for the connector's FolderCrawlerOptions instance.
		/// </summary>
		private RemoteRef<FolderCrawlerOptions> folderCrawlerOptionsRef;

		/// <summary>
		/// Refrence for the connector's DebugOptionsDeclaration instance.
		/// </summary>
		private RemoteRef<DebugOptionsDeclaration> debugOptionsRef;

		private bool disposedValue;

		private MappedRepositoryConnectorDeclaration Declaration { get; set; }

		private string ConnectionId { get; set; }

		/// <summary>
		/// Tells which crawler at this time is crawling, or has crawled.
		/// </summary>
		private RepositoryCrawlerPosition.CrawlerType Type { get; set; }

		private string DeltaCrawlerPosition { get; set; }

		private string FullCrawlerPosition { get; set; }

		/// <summary>
		/// Indicates what is the returned value of the iteration value for new and modified objects.
		/// </summary>
		private CrawlerResponse.CrawlerIteration NewAndModifiedObjectIteration { get; set; }

		/// <summary>
		/// Indicates what is the returned value of the iteration value for deleted objects.
		/// </summary>
		private CrawlerResponse.CrawlerIteration RemovedObjectIteration { get; set; }

		/// <summary>
		/// The time when the previous crawl was started according to the connector.
		/// </summary>
		private DateTime? PreviousCrawlingStartedUtc { get; set; }

		/// <summary>
		/// The time when the previous crawl for modified objects was started according to the connector.
		/// </summary>
		private DateTime? PreviousNewObjectCheckStartedUtc { get; set; }

		/// <summary>
		/// When the current crawler was completed.
		/// If current crawler is null this is null.
		/// </summary>
		public DateTime? CrawlingCompletedUtc { get; set; }

		private RemoteRef<IDeltaCrawler> DeltaCrawlerRef { get; set; }

		private IDeltaCrawler DeltaCrawler => this.DeltaCrawlerRef?.Target;

		private RemoteRef<IFullCrawler> FullCrawlerRef { get; set; }

		private FullCrawlerDisplayData CachedFullCrawlerDisplayData { get; set; }

		private DeltaCrawlerDisplayData CachedDeltaCrawlerDisplayData { get; set; }

		private bool CalculatingCrawlerDisplayDataSupported { get; set; }

		private DateTime? CrawlerDisplayDataLastCalculatedUtc { get; set; }

		private DateTime? CrawlerDisplayDataLastUpdatedUtc { get; set; }

		/// <summary>
		/// Returns true if FastRefresh debug option is enabled and the IFullCrawler period is counted in minutes instead of hours.
		/// RefreshPeriodInMinutes are calculated from this boolean value.
		/// </summary>
		private bool FastRefresh
		{
			get
			{
				// Without debug options FastRefresh is always off.
				if ( this.debugOptionsRef == null )
				{
					return false;
				}

				return this.debugOptionsRef.Target.FastFolderCrawlerRefresh;
			}
		}

		/// <summary>
		/// Period for IFullCrawler listing to be refreshed.
		/// </summary>
		private int RefreshPeriodInMinutes
		{
			get
			{
				// The value is in hours and is used when the options are absent or not positive.
				var refreshPeriodInHours = 23;

				if ( this.folderCrawlerOptionsRef != null
					&& this.folderCrawlerOptionsRef.Target.RefreshPeriodInHours > 0)
				{
					refreshPeriodInHours = this.folderCrawlerOptionsRef.Target.RefreshPeriodInHours;
				}

				// return 1 min refresh period if FastRefresh debug option is enabled, needed for testing.
				if ( this.FastRefresh )
				{
					return refreshPeriodInHours;
				}

				// This guards the conversion to minutes against overflow. For example, 23 hours
				// gives 1380 minutes, and values from int.MaxValue / 60 upward give int.MaxValue.
				if ( refreshPeriodInHours < int.MaxValue / 60 )
				{
					return refreshPeriodInHours * 60;
				}
				return int.MaxValue;
			}
		}

		/// <summary>
		/// Period for new object listing.
		/// </summary>
		private int NewObjectCheckPeriodInMinutes
		{
			get
			{
				// The default is 71 hours, which is 4260 minutes without FastRefresh.
				var newObjectCheckPeriodInHours = 71;
				if ( this.folderCrawlerOptionsRef != null
					 && this.folderCrawlerOptionsRef.Target.NewObjectCheckPeriodInHours > 0)
				{
					newObjectCheckPeriodInHours = this.folderCrawlerOptionsRef.Target.NewObjectCheckPeriodInHours;
				}

				// return 1 min refresh period if FastRefresh debug option is enabled, needed for testing.
				if ( this.FastRefresh )
				{
					return newObjectCheckPeriodInHours;
				}

				return newObjectCheckPeriodInHours * 60;
			}
		}

		private IFullCrawler FullCrawler => this.FullCrawlerRef?.Target;

		private List<ObjectVersionIdentity> NewAndModifiedObjects { get; set; } = new List<ObjectVersionIdentity>();

		private List<ObjectVersionData> NewAndModifiedObjectsData { get; set; } = new List<ObjectVersionData>();

		private List<ObjectIdentity> RemovedObjects { get; set; } = new List<ObjectIdentity>();

		/// <summary>
		/// The time when the current crawl was started according to the connector.
		/// </summary>
		private DateTime CrawlingStartedUtc { get; set; } = Constants.ZeroFileTimeUtc;

		/// <summary>
		/// Object filtering based on type, class or property values.
		/// </summary>
		private ObjectFilter ObjectFilter { get; }

		/// <summary>
		/// Gets pointer to the currently active crawler.
		/// </summary>
		private ICrawler CurrentCrawler
		{
			get
			{
				switch ( this.Type )
				{
					case RepositoryCrawlerPosition.CrawlerType.FullCrawler:
						return this.FullCrawler;
					case RepositoryCrawlerPosition.CrawlerType.Delta:
						return this.DeltaCrawler;
					default:
						// Any other type value means the position is corrupt, so an exception is
						// thrown rather than picking a crawler.
						throw new Exception( $"Unexpected crawler type: {this.Type}." );
				}
			}
		}

		/// <summary>
		/// The possible actions when this-class-level crawling is started.
		/// </summary>
		private enum RestartBehavior
		{
			/// <summary>No need to restart.</summary>
			NoRestart,
			/// <summary>Restart by resetting the position and restarting the crawler.</summary>
			MoveToFirstPosition,
			/// <summary>Restart by getting the modified objects.</summary>
			ReturnOnlyModifiedObjects
		};

		/// <summary>
		/// Creates a new repository crawler for when the full crawler returns modification data.
		/// </summary>
		public RepositoryCrawler(
			ConnectionInfo connectionInfo,
			MappedRepositoryConnectorDeclaration declaration,
			string connectionId,
			IDeltaCrawler deltaCrawler,
			IFullCrawler fullCrawler,
			RemoteRef<FolderCrawlerOptions> folderCrawlerOptionsRef,
			RemoteRef<DebugOptionsDeclaration> debugOptionsRef
			)
			: this(
				connectionInfo,
				declaration,
				connectionId,
				fullCrawler: fullCrawler,
				folderCrawlerOptionsRef,
				debugOptionsRef
			)
		{
			// The delta crawler is set after the chained constructor, so the object filter and
			// full crawler already exist.
			this.DeltaCrawlerRef = RemoteRef.Wrap( deltaCrawler );
		}

		/// <summary>
		/// Creates a new repository crawler for when the full crawler doesn't return modification data.
		/// </summary>
		public RepositoryCrawler(
			ConnectionInfo connectionInfo,
			MappedRepositoryConnectorDeclaration declaration,
			string connectionId,
			IFullCrawler fullCrawler,
			RemoteRef<FolderCrawlerOptions> folderCrawlerOptionsRef,
			RemoteRef<DebugOptionsDeclaration> debugOptionsRef
			)
		{
			// The full crawler is required because every restart and the first listing use it.
			if ( fullCrawler == null )
			{
				throw new ArgumentNullException(nameof(fullCrawler));
			}

			this.Declaration = declaration;
			this.ConnectionId = connectionId;
			this.FullCrawlerRef = RemoteRef.Wrap( fullCrawler );
			this.folderCrawlerOptionsRef = folderCrawlerOptionsRef;
			this.debugOptionsRef = debugOptionsRef;
			this.ObjectFilter = new ObjectFilter( this.Declaration, connectionInfo );
		}

		/// <inheritdoc />
		public bool TryGetDataAvailabilityLocallyForRequest(
			IndexingRequest request,
			out IndexerDataAvailability dataAvailability
			)
		{
			// The checks run in order. Cached changes the indexer accepts come first; then cached
			// changes it refuses, once more than CachedResultLimit are held; then a crawler that
			// cannot report removals.
			if ( request.ControlFlags.AcceptModifications && this.NewAndModifiedObjects.Any() )
			{
				// We have computed modifications. We can return some to the indexer.
				dataAvailability = IndexerDataAvailability.ModificationsAvailableRightNow;
				return true;
			}
			else if ( request.ControlFlags.AcceptDestructions && this.RemovedObjects.Any() )
			{
				// We have removed objects. We can return some to the indexer.
				dataAvailability = IndexerDataAvailability.ModificationsAvailableRightNow;
				return true;
			}
			else if ( !request.ControlFlags.AcceptModifications
				&& this.NewAndModifiedObjects.Count > CachedResultLimit )
			{
				// The indexer doesn't accept any modified objects and since we only
				// store a limited set of them, we can't return anything.
				dataAvailability = IndexerDataAvailability.RetryLater;
				return true;
			}
			else if ( !request.ControlFlags.AcceptDestructions
				&& this.RemovedObjects.Count > CachedResultLimit )
			{
				// The indexer doesn't accept any removed objects and since we only
				// store a limited set of them, we can't return anything.
				dataAvailability = IndexerDataAvailability.RetryLater;
				return true;
			}
			else if ( !request.ControlFlags.AcceptModifications
				&& !this.CanReturnRemovedObjects )
			{
				// The indexer either only wants modifications or removed items
				// and the current crawler is unable to return removed objects.
				dataAvailability = IndexerDataAvailability.WaitingForModificationsAlreadyFullyProcessed;
				return true;
			}
			else
			{
				dataAvailability = IndexerDataAvailability.Unknown;
				return false;
			}
		}

		/// <inheritdoc />
		public IndexerDataAvailability GetDataAvailabilityForRequest(IndexingRequest request)
		{
			if ( this.TryGetDataAvailabilityLocallyForRequest( request, out IndexerDataAvailability dataAvailability ) )
			{
				return dataAvailability;
			}

			if ( !this.HasMoreObjects )
			{
				// The crawler has crawled through the data that is got (including the new changes).
				return IndexerDataAvailability.WaitingForModificationsAlreadyFullyProcessed;
			}
			else
			{
				// The crawler is expecting modifications, but it hasn't calculated any yet.
				// It might still have some though, so we need to return true here.
				return IndexerDataAvailability.ModificationsAvailableRightNow;
			}
		}

		/// <summary>
		/// Gets the next batch to be sent to the indexer.
		/// </summary>
		/// <param name="request">What the indexer can handle.</param>
		/// <param name="preferredBatchSize">How much data the indexer would like to get.</param>
		/// <returns>The computed batch for the indexer.</returns>
		public RepositoryCrawlerResponse GetNextBatchForRequest(
			IndexingRequest request,
			int preferredBatchSize
			)
		{
			var result = new RepositoryCrawlerResponse();
			result.Iteration = CrawlerResponse.CrawlerIteration.Started;

			CrawlerResponse response = this.GetNextBatch( preferredBatchSize );

			// If we have new or modified objects, store and process them.
			this.AppendModificationsFromCrawler( response );

			// Get the broader iteration status from the response.
			// This is necessary due to the fact that one iteration might return multiple iterations of response values,
			// e.g. for removed objects and new and modified objects.
			this.NewAndModifiedObjectIteration =
				this.GetBroaderIterationForCombinedResponse( this.NewAndModifiedObjectIteration, response.Iteration );

			// If we have removed objects, store and process them.
			this.RemovedObjects.AddRange( response.RemovedObjects );

			this.RemovedObjectIteration = this
				.GetBroaderIterationForCombinedResponse( this.RemovedObjectIteration, response.Iteration );

			// Without a delta crawler, a crawl that starts more than the new-object check period
			// after the last check reports OnGoing. This holds even if the sub-crawler reports
			// otherwise, because OnGoing always wins in GetBroaderIterationForCombinedResponse.
			if ( this.DeltaCrawler == null
				&& this.PreviousNewObjectCheckStartedUtc != null
				&& this.CrawlingStartedUtc > this.PreviousNewObjectCheckStartedUtc.Value.AddMinutes( this.NewObjectCheckPeriodInMinutes ) )
			{
				result.Iteration = CrawlerResponse.CrawlerIteration.OnGoing;
			}

			// If the request asks for new and modified objects, apply them.
			if ( request.ControlFlags.AcceptModifications )
			{
				// The cached lists are handed over as they are, not copied. Fresh lists are
				// assigned below, so later appends cannot change the returned batch.
				result.NewAndModifiedObjects = this.NewAndModifiedObjects;
				result.NewAndModifiedObjectsData = this.NewAndModifiedObjectsData;
				// The iteration is merged before the stored value is reset to NotStarted.
				// Otherwise an OnGoing status collected over earlier batches would be lost.
				result.Iteration = this.GetBroaderIterationForCombinedResponse( result.Iteration, this.NewAndModifiedObjectIteration );

				this.NewAndModifiedObjects = new List<ObjectVersionIdentity>();
				this.NewAndModifiedObjectsData = new List<ObjectVersionData>();
				this.NewAndModifiedObjectIteration = CrawlerResponse.CrawlerIteration.NotStarted;
			}

			// If the request asks for removed objects, apply them.
			if ( request.ControlFlags.AcceptDestructions )
			{
				result.RemovedObjects = this.RemovedObjects;
				result.Iteration = this.GetBroaderIterationForCombinedResponse( result.Iteration, this.RemovedObjectIteration );

				this.RemovedObjects = new List<ObjectIdentity>();
				this.RemovedObjectIteration = CrawlerResponse.CrawlerIteration.NotStarted;
			}

			// Inherit flag from subcrawler.
			result.MoreDataAvailable = response.MoreDataAvailable.ToIndexerDataAvailability();

			// A sub-crawler that gives no availability is answered from the locally cached changes
			// and from HasMoreObjects.
			if ( result.MoreDataAvailable == IndexerDataAvailability.Unknown )
			{
				// Compute result based on changes (modified, removed objects).
				result.MoreDataAvailable = this.GetDataAvailabilityForRequest( request );
			}

			// Notify crawling job when everything is indexed for this crawler instance.
			if ( result.MoreDataAvailable == IndexerDataAvailability.WaitingForModificationsAlreadyFullyProcessed )
			{
				// Completion also moves PreviousCrawlingStartedUtc forward. The next crawl then
				// uses it as the reference for skipping unmodified objects.
				this.RepositoryCrawlingCompleted();
			}

			return result;
		}

		/// <inheritdoc />
		public override bool HasMoreObjects
		{
			get
			{
				// A pending restart counts as more objects, so the indexer keeps polling until
				// GetNextBatch performs the restart.
				return this.ShouldRestartCrawling() != RestartBehavior.NoRestart || this.CurrentCrawler.HasMoreObjects;
			}
		}

		/// <inheritdoc />
		public override bool CanReturnRemovedObjects
		{
			get
			{
				return this.CurrentCrawler.CanReturnRemovedObjects;
			}
		}

		/// <inheritdoc />
		public override bool MoveToPosition( RepositoryCrawlerPosition position )
		{
			this.Type = position.Type;
			this.DeltaCrawlerPosition = position.DeltaCrawlerPosition;
			this.FullCrawlerPosition = position.FolderCrawlerPosition;
			this.NewAndModifiedObjects = position.ChangedObjects
				.Select( o => o.ToIdentity() )
				.ToList();
			// Restored positions do not carry object data. Clearing the data list makes the counts
			// differ, so later responses are added unfiltered until the identity list is emptied.
			this.NewAndModifiedObjectsData.Clear();
			this.RemovedObjects = position.RemovedObjects
				.Select( o => o.ToIdentity() )
				.ToList();
			this.CrawlingStartedUtc = position.CrawlingStartedUtc;
			this.PreviousCrawlingStartedUtc = position.PreviousCrawlingStartedUtc;
			this.PreviousNewObjectCheckStartedUtc = position.PreviousNewObjectCheckStartedUtc;
			this.CrawlingCompletedUtc = position.CrawlingCompletedUtc;

			bool modificationsComputedLocally = false;

			// A delta position is restored only when a delta crawler exists. With the full type
			// the full crawler is always used, so FullCrawler must not be null here.
			if ( this.DeltaCrawler != null && this.Type == RepositoryCrawlerPosition.CrawlerType.Delta )
			{
				modificationsComputedLocally = this.DeltaCrawler.MoveToPosition( this.DeltaCrawlerPosition );
			}

			if ( this.Type == RepositoryCrawlerPosition.CrawlerType.FullCrawler )
			{
				modificationsComputedLocally = this.FullCrawler.MoveToPosition( this.FullCrawlerPosition );
			}

			// A restored full position that is already at its end switches straight to the delta
			// crawler when one exists.
			if ( modificationsComputedLocally )
			{
				this.TrySwitchCrawler();
			}

			return modificationsComputedLocally;
		}

		/// <inheritdoc />
		public override void MoveToFirstPosition()
		{
			this.ResetCrawlerPosition();

			// CrawlingStartedUtc at or below ZeroFileTimeUtc means no crawl has ever started. In
			// that case there is no previous crawl to measure modifications against.
			if ( this.CrawlingStartedUtc > Constants.ZeroFileTimeUtc )
			{
				this.PreviousCrawlingStartedUtc = this.CrawlingStartedUtc;
			}
			else
			{
				this.PreviousCrawlingStartedUtc = null;
			}

			// Clearing the new-object check time makes every object pass the filter in
			// ShouldObjectBeIndexed during this crawl.
			this.PreviousNewObjectCheckStartedUtc = null;
			this.CrawlingStartedUtc = DateTime.UtcNow;
			this.CrawlingCompletedUtc = null;
		}

		/// <summary>
		/// Restarts the full crawler.
		/// </summary>
		private void RestartWithModifications()
		{
			// Unlike MoveToFirstPosition, this keeps PreviousNewObjectCheckStartedUtc. The time
			// filter in ShouldObjectBeIndexed can then skip objects unchanged since the previous
			// crawl.
			this.ResetCrawlerPosition();

			if ( this.CrawlingStartedUtc > Constants.ZeroFileTimeUtc )
			{
				this.PreviousCrawlingStartedUtc = this.CrawlingStartedUtc;
			}
			else
			{
				this.PreviousCrawlingStartedUtc = null;
			}

			this.CrawlingStartedUtc = DateTime.UtcNow;
			this.CrawlingCompletedUtc = null;
		}

		/// <inheritdoc />
		public override void MoveToLatestPosition()
		{
			throw new NotImplementedException();
		}

		/// <inheritdoc />
		public override RepositoryCrawlerPosition GetCurrentPosition()
		{
			switch ( this.Type )
			{
				case RepositoryCrawlerPosition.CrawlerType.FullCrawler:
					// The sub-crawler position is refreshed before persisting, so the stored
					// position matches the active crawler.
					this.FullCrawlerPosition = this.FullCrawler.GetCurrentPositionAsString();
					break;
				case RepositoryCrawlerPosition.CrawlerType.Delta:
					this.DeltaCrawlerPosition = this.DeltaCrawler.GetCurrentPositionAsString();
					break;
				default:
					throw new Exception( $"Unexpected crawler type ${this.Type}." );
			}

			return new RepositoryCrawlerPosition(
				this.Type,
				this.DeltaCrawlerPosition,
				this.FullCrawlerPosition,
				this.NewAndModifiedObjects.Select( o => o.ToObjVer( this.Declaration, this.ConnectionId ) ).ToList(),
				this.RemovedObjects.Select( o => o.ToObjId( this.Declaration, this.ConnectionId ) ).ToList(),
				this.CrawlingStartedUtc,
				this.PreviousCrawlingStartedUtc,
				this.PreviousNewObjectCheckStartedUtc,
				this.CrawlingCompletedUtc
			);
		}

		/// <inheritdoc />
		/// <remarks>
		/// Only intended for debugging. Returns both full and delta modifications in a single batch.
		/// It is recommended to set the preferred batch size to a low value (e.g. 10) to avoid performance issues.
		/// </remarks>
		public override CrawlerResponse GetNextBatch( int preferredBatchSize )
		{
			// Determine if the crawler has become too old.
			switch ( this.ShouldRestartCrawling() )
			{
				case RestartBehavior.MoveToFirstPosition:
					this.MoveToFirstPosition();
					break;
				case RestartBehavior.ReturnOnlyModifiedObjects:
					this.RestartWithModifications();
					break;
				case RestartBehavior.NoRestart:
					break;
				default:
					throw new InvalidOperationException();
			}

			CrawlerResponse result = this.CurrentCrawler.GetNextBatch( preferredBatchSize );

			// Switching is tried on every empty batch. TrySwitchCrawler still requires the full
			// crawler to have no more objects.
			if ( result.MoreDataAvailable == CrawlerResponse.DataAvailability.WaitingForNewObjects
				|| !result.NewAndModifiedObjects.Any() && !result.RemovedObjects.Any() )
			{
				// This crawler doesn't have anything right now. Next GetNextBatch should switch to the delta crawler.
				this.TrySwitchCrawler();
			}

			return result;
		}

		/// <summary>
		/// Returns true if this repository crawler has DeltaCrawler. In CyviRel repository crawler is always the DeltaCrawler, 
		/// excepct in the case of the DebugCrawler.
		/// </summary>
		/// <returns></returns>
		public bool HasDeltaCrawler()
		{
			return this.DeltaCrawler != null;
		}

		/// <summary>
		/// Returns cached CrawlerDisplayData for the full crawler and delta crawler, which are calculated in <see cref="RepositoryManager.CalculateAllCrawlerDisplayData(Threading.CancellationToken, bool)"/>
		/// Depending on the 'calculatingDisplayData' boolean paremter the CrawlingAlgorithmStatus is set to calculating.
		/// </summary>
		public CrawlerInstanceDisplayData GetCachedCrawlerInstanceDisplayDataTs( CrawlerInstanceId crawlerInstanceId, bool calculatingDisplayData )
		{
			// The status stays NotSupported unless a display-data source reported that calculation
			// is supported during the last update.
			CrawlerInstanceDisplayDataCalculationStatus calculationStatus = CrawlerInstanceDisplayDataCalculationStatus.NotSupported;

			if ( this.CalculatingCrawlerDisplayDataSupported )
			{
				if ( calculatingDisplayData )
				{
					calculationStatus = CrawlerInstanceDisplayDataCalculationStatus.Calculating;
				}
				else
				{
					if ( this.CrawlerDisplayDataLastCalculatedUtc != null )
					{
						calculationStatus = CrawlerInstanceDisplayDataCalculationStatus.Completed;
					}
					else
					{
						calculationStatus = CrawlerInstanceDisplayDataCalculationStatus.NotCalculated;
					}
				}
			}

			return new HostCrawlerInstanceDisplayData(
				id: crawlerInstanceId,
				crawlingAlgorithm: this.Type == RepositoryCrawlerPosition.CrawlerType.FullCrawler ? CrawlingAlgorithm.FullCrawler : CrawlingAlgorithm.DeltaCrawler,
				crawlingStartedUtc: (this.CrawlingStartedUtc > Constants.ZeroFileTimeUtc) ? this.CrawlingStartedUtc : (DateTime?)null,
				crawlingCompletedUtc: this.CrawlingCompletedUtc,
				fullCrawlerDisplayData: this.CachedFullCrawlerDisplayData,
				deltaCrawlerDisplayData: this.CachedDeltaCrawlerDisplayData,
				crawlingAlgorithmStatus: calculationStatus,
				lastCalculatedUtc: this.CrawlerDisplayDataLastCalculatedUtc,
				lastUpdatedUtc: this.CrawlerDisplayDataLastUpdatedUtc
			);
		}

		/// <summary>
		/// Updates the full crawler and delta crawler's display data, which are then cached to this repository crawler instance for presentation.
		/// Only  update CrawlerInstanceDisplayData for active crawlers instances, which are the FullCrawler by default and for DeltaCrawler if IsDeltaCrawler
		/// setting is set on the connector's declaration. Only active crawlers provide fresh information.
		/// Performance for updating the display data should ne ultra fast.
		/// This operations is outside of the lock scope handling modifications and destructions and can run at any time.
		/// </summary>
		public void UpdateCrawlerInstanceDisplayData( CancellationToken stopToken )
		{
			if ( stopToken.IsCancellationRequested )
			{
				return;
			}

			var fullCrawlerDisplayDataSource = this.FullCrawler as IFullCrawlerDisplayDataSource;
			var deltaCrawlerDisplayDataSource = this.DeltaCrawler as IDeltaCrawlerDisplayDataSource;

			// The cached data is kept when neither crawler supplies display data.
			if ( fullCrawlerDisplayDataSource != null || deltaCrawlerDisplayDataSource != null )
			{
				bool calculatingCrawlerDisplayDataSupported =
					fullCrawlerDisplayDataSource != null && fullCrawlerDisplayDataSource.FullCrawlerDisplayDataCalculationSupported ||
					deltaCrawlerDisplayDataSource != null && deltaCrawlerDisplayDataSource.DeltaCrawlerDisplayDataCalculationSupported;

				FullCrawlerDisplayData fullCrawlerDisplayData = ( fullCrawlerDisplayDataSource != null ) ?
					fullCrawlerDisplayDataSource.GetUpdatedFullCrawlerDisplayData( this.CachedFullCrawlerDisplayData ) : null;

				if ( stopToken.IsCancellationRequested )
				{
					return;
				}

				// Delta display data is requested only while the delta crawler is active;
				// otherwise the cache is cleared to null.
				DeltaCrawlerDisplayData deltaCrawlerDisplayData = ( this.Type == RepositoryCrawlerPosition.CrawlerType.Delta ) ?
					( deltaCrawlerDisplayDataSource != null ) ?
					deltaCrawlerDisplayDataSource.GetUpdatedDeltaCrawlerDisplayData( this.CachedDeltaCrawlerDisplayData ) : null : null;

				this.CachedFullCrawlerDisplayData = fullCrawlerDisplayData;
				this.CachedDeltaCrawlerDisplayData = deltaCrawlerDisplayData;
				this.CrawlerDisplayDataLastUpdatedUtc = DateTime.UtcNow;
				this.CalculatingCrawlerDisplayDataSupported = calculatingCrawlerDisplayDataSupported;
			}
		}

		/// <summary>
		/// O(n) operation of calculating the active crawlers repository list and all their objects matching the job filters.
		/// Should be ran from a background thread and should not impact on performance of the connector.
		/// Takes time depending on number of matching objects for the Job and connector's hierarchy.
		/// </summary>
		public void CalculateCrawlerDisplayData( CancellationToken stopToken )
		{
			if ( stopToken.IsCancellationRequested )
			{
				return;
			}

			FullCrawlerDisplayData fullCrawlerDisplayData = null;
			DeltaCrawlerDisplayData deltaCrawlerDisplayData = null;

			var fullCrawlerDisplayDataSource = this.FullCrawler as IFullCrawlerDisplayDataSource;
			if ( fullCrawlerDisplayDataSource != null && fullCrawlerDisplayDataSource.FullCrawlerDisplayDataCalculationSupported )
			{
				fullCrawlerDisplayData = fullCrawlerDisplayDataSource.CalculateFullCrawlerDisplayData();
			}

			// Cancellation between the two calculations leaves the previous cache untouched
			// instead of storing half the results.
			if ( stopToken.IsCancellationRequested )
			{
				return;
			}

			var deltaCrawlerDisplayDataSource = this.DeltaCrawler as IDeltaCrawlerDisplayDataSource;
			if ( deltaCrawlerDisplayDataSource != null && deltaCrawlerDisplayDataSource.DeltaCrawlerDisplayDataCalculationSupported )
			{
				deltaCrawlerDisplayData = deltaCrawlerDisplayDataSource.CalculateDeltaCrawlerDisplayData();
			}

			// Replace the previously cached data sets.
			this.CachedFullCrawlerDisplayData = fullCrawlerDisplayData;
			this.CachedDeltaCrawlerDisplayData = deltaCrawlerDisplayData;
			this.CrawlerDisplayDataLastCalculatedUtc = DateTime.UtcNow;
		}

		/// <inheritdoc />
		protected override void Dispose( bool disposing )
		{
			if ( !this.disposedValue )
			{
				if ( disposing )
				{
					if ( this.DeltaCrawler != null)
					{
						this.DeltaCrawler.Dispose();
					}

					// The full crawler is always present, as the constructor requires it.
					this.FullCrawler.Dispose();
				}

				this.DeltaCrawlerRef?.Release();
				this.DeltaCrawlerRef = null;

				this.FullCrawlerRef?.Release();
				this.FullCrawlerRef = null;

				// The lists are set to null, so any use after disposal fails instead of returning
				// stale changes.
				this.NewAndModifiedObjects = null;
				this.RemovedObjects = null;

				this.disposedValue = true;
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// Processes the new and modified objects fetched from the (full or delta) crawler. Only objects that match the filter are appended.
		/// Objects are always sorted to ensure that they are returned in a consistent order.
		/// </summary>
		/// <param name="responseFromCrawler">The response from the crawler.</param>
		private void AppendModificationsFromCrawler( CrawlerResponse responseFromCrawler )
		{
			// Objects and their data are paired only while both lists have the same length;
			// otherwise indexes into the data list would refer to other objects. When the
			// connector sends data but the counts already differ, the response falls to the
			// identity-only branch below.
			if ( responseFromCrawler.HasObjectData
				&& this.NewAndModifiedObjects.Count == this.NewAndModifiedObjectsData.Count) // ensure defensively that Data lengths equal.
			{
				IReadOnlyList<ObjectVersionIdentity> newObjects = responseFromCrawler.NewAndModifiedObjects;
				IReadOnlyList<ObjectVersionData> newObjectsData = responseFromCrawler.NewAndModifiedObjectsData;

				bool orderMismatch = false;
				// This pass only detects whether the connector returned identities and data in
				// differing orders. One mismatch is enough to fall back to sorting both lists.
				for ( int i = 0; i < responseFromCrawler.NewAndModifiedObjects.Count; i++ )
				{
					ObjectVersionIdentity identity = newObjects[i];
					ObjectVersionData data = newObjectsData[i];

					if ( !identity.Equals( data.Identity ) )
					{
						orderMismatch = true;
						break;
					}
				}

				if ( orderMismatch )
				{
					// Both lists are sorted with the same comparer so that position i again pairs
					// an identity with its own data. The pairing holds only if the connector
					// returned the same set of objects in both lists.
					newObjects = newObjects
						.OrderBy( identity => identity, ConsistentObjectVersionIdentityComparer.Comparer )
						.ToList();

					newObjectsData = newObjectsData
						.OrderBy( data => data.Identity, ConsistentObjectVersionIdentityComparer.Comparer )
						.ToList();
				}

				// The filter needs the data, so identities that fail it are dropped together with
				// their data. The two lists therefore grow in step.
				for ( int i = 0; i < newObjects.Count; i++ )
				{
					ObjectVersionIdentity identity = newObjects[i];
					ObjectVersionData data = newObjectsData[i];
					if (this.ShouldObjectBeIndexed(data))
					{
						this.NewAndModifiedObjects.Add( identity );
						this.NewAndModifiedObjectsData.Add( data );
					}
				}
			}
			else // At least some data is missing, we can't touch it
			{
				// Without data, every identity is passed through unfiltered. The data list is
				// emptied because it can no longer be paired by index, which also stops later
				// responses from taking the data branch until the identity list is emptied too.
				this.NewAndModifiedObjects.AddRange( responseFromCrawler.NewAndModifiedObjects );
				this.NewAndModifiedObjectsData.Clear(); // The connector didn't send data; our "Data" list will be outdated as soon as there's a new Identity added.
			}
			
			
		}

		/// <summary>
		/// Check if an object should be included in the index.
		/// </summary>
		/// <param name="objectData">Object to check.</param>
		/// <returns>True if the object should be included, false if it should be excluded.</returns>
		private bool ShouldObjectBeIndexed(ObjectVersionData objectData)
		{
			// Check object class and property exclusions.
			if (objectData.ObjectVersionInfo != null && this.ObjectFilter.ShouldObjectBeExcluded(objectData))
			{
				return false;
			}
			// If CyviRel provides when each object has been modified, use that.
			if ( this.HasDeltaCrawler() )
			{
				return true;
			}

			// The first crawl has no reference time, so everything passes.
			if ( this.PreviousCrawlingStartedUtc == null )
			{
				return true;
			}

			// If we are checking for new objects, everything passes.
			if ( this.PreviousNewObjectCheckStartedUtc == null || this.CrawlingStartedUtc > this.PreviousNewObjectCheckStartedUtc.Value.AddMinutes( this.NewObjectCheckPeriodInMinutes ) )
			{
				return true;
			}

			// Determine the time of the last change of an object.
			DateTime lastChangeUtc = objectData.GetLastChangeForIndexing( ExtensionMethods.LastChangeUnavailable.UseObjectVersionInfoIfAvailable );
			// A missing last-change time, shown by a value at or below ZeroFileTimeUtc, forces
			// indexing. The granularity margin counts changes made up to 3 minutes before the
			// previous crawl started as possibly unseen. For example, with the previous start at
			// 12:00, a change at 11:58 gives 12:01, which is after 12:00, so the object is
			// indexed; a change at 11:56 gives 11:59, so it is skipped.
			if ( lastChangeUtc <= Constants.ZeroFileTimeUtc
				|| lastChangeUtc.AddMinutes( ModifiedCheckGranularityInMinutes ) > this.PreviousCrawlingStartedUtc.Value )
			{
				return true;
			}

			// The last change was performed some time ago and we know that we have already crawled through
			// the modifications not so long ago.
			return false;
		}

		/// <summary>
		/// Ensures that the fields are not incorrect if the crawler is stopped.
		/// </summary>
		private void RepositoryCrawlingCompleted()
		{
			// This runs whenever the indexer learns that everything is processed, so
			// GetNextBatchForRequest can call it repeatedly. Each call moves the completion time
			// to now.
			this.PreviousCrawlingStartedUtc = this.CrawlingStartedUtc;
			this.CrawlingCompletedUtc = DateTime.UtcNow;

			// The check time moves only when the period has elapsed. Completions inside the period
			// therefore keep the old reference.
			if ( this.PreviousNewObjectCheckStartedUtc == null
				|| this.CrawlingStartedUtc > this.PreviousNewObjectCheckStartedUtc.Value.AddMinutes( this.NewObjectCheckPeriodInMinutes ) )
			{
				this.PreviousNewObjectCheckStartedUtc = this.CrawlingStartedUtc;
			}
		}

		/// <summary>
		/// Only the full crawler is refreshed, when the modified data is returned through the full crawler.
		/// The full crawler will be restarted and the return of only modified objects
		/// will be set if the refresh period is passed
		/// and the crawler is in SetPosition state meaning it's not actively restarted (initial state) or crawling.
		/// </summary>
		private RestartBehavior ShouldRestartCrawling()
		{
			// With a delta crawler, changes come from change tracking, so the timed refresh never
			// applies.
			if ( this.DeltaCrawler != null)
			{
				return RestartBehavior.NoRestart;
			}

			// The refresh takes precedence over first start. For example, with the default 23
			// hours, a crawl completed at 01:00 restarts after 00:00 the next day.
			if ( this.CrawlingCompletedUtc != null
				&& this.CrawlingCompletedUtc.Value.AddMinutes( this.RefreshPeriodInMinutes ) < DateTime.UtcNow )
			{
				return RestartBehavior.ReturnOnlyModifiedObjects;
			}

			if ( this.CrawlingStartedUtc <= Constants.ZeroFileTimeUtc )
			{
				return RestartBehavior.MoveToFirstPosition;
			}

			return RestartBehavior.NoRestart;
		}

		/// <summary>
		/// Switches the full crawler to the delta crawler if there is one
		/// and we are currently using the full crawler.
		/// </summary>
		private bool TrySwitchCrawler()
		{
			// The switch happens only when the full listing is exhausted, so a partial listing is
			// never replaced.
			if ( this.Type == RepositoryCrawlerPosition.CrawlerType.FullCrawler
				&& this.DeltaCrawler != null
				&& !this.FullCrawler.HasMoreObjects
				)
			{
				// The full crawler is now at the end position.
				// We can use the delta crawler.
				this.Type = RepositoryCrawlerPosition.CrawlerType.Delta;
				// DeltaCrawlerPosition was taken at the latest delta position in
				// ResetCrawlerPosition before the full listing began. Changes made during the
				// listing are therefore replayed from there.
				this.DeltaCrawler.MoveToPosition( this.DeltaCrawlerPosition );

				// Remove the full crawler position value since the full crawler is not active.
				this.FullCrawlerPosition = "";

				return true;
			}

			return false;
		}

		/// <summary>
		/// Sets the fields to their defaults after completing a restart to initial position.
		/// </summary>
		private void ResetCrawlerPosition()
		{
			this.Type = RepositoryCrawlerPosition.CrawlerType.FullCrawler;
			this.DeltaCrawlerPosition = null;
			this.FullCrawlerPosition = null;
			this.NewAndModifiedObjects.Clear();
			this.NewAndModifiedObjectsData.Clear();
			this.RemovedObjects.Clear();

			// The delta position is captured before the full crawler restarts, so changes made
			// during the full listing are not missed.
			if ( this.DeltaCrawler != null)
			{
				this.DeltaCrawler.MoveToLatestPosition();
				this.DeltaCrawlerPosition = this.DeltaCrawler.GetCurrentPositionAsString();
			}

			this.FullCrawler.MoveToFirstPosition();
			this.FullCrawlerPosition = this.FullCrawler.GetCurrentPositionAsString();
		}

		/// <summary>
		/// Gets the iteration value that should be returned to the caller in the combined response.
		/// </summary>
		/// <param name="iterationOriginal">The iteration returned from the earlier response for the original type of objects.</param>
		/// <param name="iterationNew">The iteration returned by a new response for a new type of objects.</param>
		/// <returns>The broader iteration status of the two provided iteration values.</returns>
		private CrawlerResponse.CrawlerIteration GetBroaderIterationForCombinedResponse(
			CrawlerResponse.CrawlerIteration iterationOriginal,
			CrawlerResponse.CrawlerIteration iterationNew
		)
		{
			// If, for some reason, we end in a situation where we have an ongoing status for one set of crawled objects, return that.
			// Otherwise, return the new status value.
			return iterationOriginal == CrawlerResponse.CrawlerIteration.OnGoing
				? iterationOriginal
				: iterationNew;
		}
	}
}
