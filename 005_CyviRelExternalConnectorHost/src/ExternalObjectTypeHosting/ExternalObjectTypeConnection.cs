/*
 * Adapts one external object type connection to a cursor-style API for reading, writing and
 * deleting items; it holds the connection through a RemoteRef handle and can be called across app
 * domains by reference. Most methods forward to the wrapped connection and rethrow any failure as
 * an ApplicationException that names the method and keeps the original as inner exception. Reading
 * follows a fixed order: PrepareForDataRetrieval, optional Set calls, MoveFirst, then MoveNext and
 * the GetCurrent methods on the enumerator MoveFirst created, and finally CompletedDataRetrieval.
 * Update, insert and delete first check the connection's capability, and in test mode they only
 * validate the statement.
 */
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.ExternalConnectorHost.ExternalObjectTypeHosting
{
    public class ExternalObjectTypeConnection : MarshalByRefObject
    {
        /// <summary>
        /// Read from the handle on every access rather than cached in a field.
        /// </summary>
        public IExternalObjectTypeConnection Connection => this.ConnectionHandle.Target;
        RemoteRef<IExternalObjectTypeConnection> ConnectionHandle { get; }
        /// <summary>
        /// Cursor over the current result set. It is null until MoveFirst runs and again after
        /// ClearEnumerator, so MoveNext or the GetCurrent methods called outside that window hit
        /// the null reference and surface as their ApplicationException.
        /// </summary>
        IEnumerator<DataItem> enumerator;
        /// <summary>
        /// Single-item mode, set by SetItemToRetrieve and read by MoveFirst. Together with the two
        /// fields below it stays in effect across PrepareForDataRetrieval. Only a successful
        /// CompletedDataRetrieval resets the three fields, to false, -1 and an empty string.
        /// </summary>
        bool fetchOne;
        int columnOrdinalExtId;
        string externalId;
        /// <summary>
        /// Set only by the two-argument constructor; when it is null, CloseExternalConnection skips
        /// deregistration.
        /// </summary>
        ExternalObjectTypeConnector connector;

        public ExternalObjectTypeConnection(IExternalObjectTypeConnection connection)
        {
            this.ConnectionHandle = RemoteRef.Wrap(connection);
        }

        /// <summary>
        /// A connection cached by its connector, which forgets it when it is closed.
        /// </summary>
        public ExternalObjectTypeConnection(ExternalObjectTypeConnector connector, IExternalObjectTypeConnection connection)
            : this(connection)
        {
            this.connector = connector;
        }

        #region IExternalObjectTypeConnection Members
        /// <summary>
        /// Releases only the remote handle. Unlike CloseExternalConnection, it does not dispose the
        /// enumerator, call CloseConnection or remove this object from its connector.
        /// </summary>
        public void Dispose()
        {
            this.ConnectionHandle?.Release();
        }

        public void PrepareForDataRetrieval(string selectStatement)
        {
            try
            {
                // Disposes any cursor left from an earlier query before the new statement is
                // prepared, so MoveNext cannot keep reading the old results.
                ClearEnumerator();
                Connection.PrepareForDataRetrieval(selectStatement);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("PrepareForDataRetrieval failed.", ex);
            }
        }

        public List<ColumnDefinition> GetAvailableColumnsList()
        {
            try
            {
                return Connection.GetAvailableColumns();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("GetAvailableColumns failed.", ex);
            }
        }

        public void SetColumnsToRetrieve(int[] columnOrdinals)
        {
            try
            {
                Connection.SetColumnsToRetrieve(columnOrdinals);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("SetColumnsToRetrieve failed.", ex);
            }
        }

        /// <summary>
        /// Only records the request and never calls the connection, so it cannot fail. The id is
        /// used at the next MoveFirst, and only if the connection reports CanGetOneItem; otherwise
        /// MoveFirst falls back to GetItems.
        /// </summary>
        public void SetItemToRetrieve(int columnOrdinalExtId, string externalId)
        {
            fetchOne = true;
            this.columnOrdinalExtId = columnOrdinalExtId;
            this.externalId = externalId;
        }

        public void SetMaxItemsToRetrieve(int maxItemsToRetrieve)
        {
            try
            {
                Connection.SetMaxItemsToRetrieve(maxItemsToRetrieve);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("SetMaxItemsToRetrieve failed.", ex);
            }
        }

        public void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUtc, bool rangeMaxSpecified, DateTime rangeMaxUtc)
        {
            try
            {
                Connection.SetTimestampRangeToRetrieve(rangeMinSpecified, rangeMinUtc, rangeMaxSpecified, rangeMaxUtc);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("SetTimestampRangeToRetrieve failed.", ex);
            }
        }

        public bool MoveFirst()
        {
            try
            {
                IEnumerable<DataItem> items = null;
                // Example: after SetItemToRetrieve(0, "A1") on a connection whose CanGetOneItem is
                // true, GetOneItem(0, "A1") is called. A null result leaves the list empty and
                // MoveFirst returns false; one item gives true.
                if (fetchOne && Connection.CanGetOneItem())
                {
                    var tmpItems = new List<DataItem>();
                    DataItem item = Connection.GetOneItem(columnOrdinalExtId, externalId);
                    if (item != null)
                    {
                        tmpItems.Add(item);
                    }
                    items = tmpItems;
                }
                else
                {
                    items = Connection.GetItems();
                }
                // The new enumerator replaces the field and is advanced once, so on true Current
                // already points at the first item.
                enumerator = items.GetEnumerator();
                return enumerator.MoveNext();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("MoveFirst failed.", ex);
            }
        }

        public bool MoveNext()
        {
            try
            {
                return enumerator.MoveNext();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("MoveNext failed.", ex);
            }
        }

        /// <summary>
        /// Both outputs start as empty strings, so a null column value yields "" rather than null.
        /// Any non-null value goes through ToString; for example, an integer 42 becomes "42". Reads
        /// the item that MoveFirst or MoveNext last positioned the cursor on.
        /// </summary>
        public void GetCurrentItemExtIdAndName(int columnOrdinalExtId, int columnOrdinalName, out string externalId, out string externalName)
        {
            externalId = string.Empty;
            externalName = string.Empty;
            try
            {
                object value = enumerator.Current.GetValue(columnOrdinalExtId);
                if (value != null)
                {
                    externalId = value.ToString();
                }

                value = enumerator.Current.GetValue(columnOrdinalName);
                if (value != null)
                {
                    externalName = value.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("GetCurrentItemExtIdAndName failed.", ex);
            }
        }

        public object[] GetCurrentItemValues(int[] columnOrdinals)
        {
            try
            {
                return enumerator.Current.GetValues(columnOrdinals);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("GetCurrentItemValues failed.", ex);
            }
        }

        public bool IsPartialResultSet()
        {
            try
            {
                return Connection.IsPartialResultSet();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("IsPartialResultSet failed.", ex);
            }
        }

        public List<string> GetDeletedItems(out bool moreAvailable)
        {
            try
            {
                // Starts as false and is passed by reference, so if the connection never assigns
                // it, the caller is told that no more deleted items are available.
                moreAvailable = false;
                return Connection.GetDeletedItems(ref moreAvailable);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("GetDeletedItems failed.", ex);
            }
        }

        public void CompletedDataRetrieval()
        {
            try
            {
                // The cursor is disposed before the connection is told retrieval is over. The
                // single-item fields are reset only afterwards, so if CompletedDataRetrieval
                // throws, they carry their values into the next retrieval.
                ClearEnumerator();
                Connection.CompletedDataRetrieval();
                fetchOne = false;
                columnOrdinalExtId = -1;
                externalId = "";
            }
            catch (Exception ex)
            {
                throw new ApplicationException("CompletedDataRetrieval failed.", ex);
            }
        }

        public void UpdateItem(string updateStatement, string extid, List<ColumnDefinition> updatedColumns, List<ColumnValue> values, List<ColumnValue> previousValues, bool test)
        {
            // The capability check sits outside the try, so NotSupportedException reaches the
            // caller unwrapped. With test true nothing is written; the statement is only validated
            // against updatedColumns.
            if (!Connection.CanUpdate())
            {
                throw new NotSupportedException("The data source does not support updates.");
            }
            if (!test)
            {
                try
                {
                    Connection.UpdateItem(updateStatement, extid, values, previousValues);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("UpdateItem failed.", ex);
                }
            }
            else
            {
                var valid = false;
                try
                {
                    valid = Connection.ValidateUpdateStatement(updateStatement, updatedColumns);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("UpdateItem failed.", ex);
                }
                // Raised outside the try, so a rejected statement arrives as a plain
                // ArgumentException, while a failing validator arrives wrapped in
                // ApplicationException.
                if (valid == false)
                {
                    throw new ArgumentException("The update statement for the data source is not valid.");
                }
            }
        }

        /// <summary>
        /// Throws NotSupportedException when inserts are unsupported, so it cannot be used to probe
        /// insert support itself.
        /// </summary>
        public bool CanReturnIdOnInsert()
        {
            if (!Connection.CanInsert())
            {
                throw new NotSupportedException("The data source does not support inserts.");
            }
            try
            {
                return Connection.CanReturnIdOnInsert();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("CanReturnIdOnInsert failed.", ex);
            }
        }

        public string InsertItem(string insertStatement, List<ColumnDefinition> insertedColumns, List<ColumnValue> values, bool test)
        {
            if (!Connection.CanInsert())
            {
                throw new NotSupportedException("The data source does not support inserts.");
            }
            // Stays null in test mode, so a validation-only call returns null.
            string extId = null;
            if (!test)
            {
                try
                {
                    extId = Connection.InsertItem(insertStatement, values);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("InsertItem failed.", ex);
                }
                // A null or empty id is accepted only when the connection says it cannot return
                // ids on insert. CanReturnIdOnInsert checks CanInsert again before answering.
                if (string.IsNullOrEmpty(extId))
                {
                    var requireId = CanReturnIdOnInsert();
                    if (requireId)
                    {
                        throw new InvalidOperationException("The data source did not return the ID of the inserted record.");
                    }
                }
            }
            else
            {
                var valid = false;
                try
                {
                    valid = Connection.ValidateInsertStatement(insertStatement, insertedColumns);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("InsertItem failed.", ex);
                }
                if (valid == false)
                {
                    throw new ArgumentException("The insert statement for the data source is not valid.");
                }
            }
            return extId;
        }

        public void DeleteItem(string deleteStatement, ColumnValue extid, bool testOnly)
        {
            if (!Connection.CanDelete())
            {
                throw new NotSupportedException("The data source does not support deletion.");
            }
            if (!testOnly)
            {
                try
                {
                    Connection.DeleteItem(deleteStatement, extid);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("DeleteItem failed.", ex);
                }
            }
            else
            {
                var valid = false;
                try
                {
                    // In test mode only the column definition of extid is passed to the validator,
                    // not its value.
                    valid = Connection.ValidateDeleteStatement(deleteStatement, extid.Definition);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("DeleteItem failed.", ex);
                }
                if (valid == false)
                {
                    throw new ArgumentException("The delete statement for the data source is not valid.");
                }
            }
        }
        #endregion

        #region Private members

        /// <summary>
        /// Disposes and then forgets the cursor. When there is no cursor it does nothing, so it can
        /// be called repeatedly.
        /// </summary>
        private void ClearEnumerator()
        {
            enumerator?.Dispose();
            enumerator = null;
        }

        /// <summary>
        /// Exposes the same list as GetAvailableColumnsList through the ICollection interface, with
        /// the same wrapping of failures.
        /// </summary>
        private ICollection<ColumnDefinition> GetAvailableColumns()
        {
            return GetAvailableColumnsList();
        }

        #endregion

        public void CloseExternalConnection()
        {
            try
            {
                // A closed connection is no longer handed out by its connector.
                this.connector?.RemoveConnection(this);
                // The cursor is dropped before closing, and the handle is released last because
                // Connection reads through it. If CloseConnection throws, Release is skipped,
                // although the connector has already removed this object.
                ClearEnumerator();
                Connection.CloseConnection();
                this.ConnectionHandle.Release();
            }

            catch (Exception ex)
            {
                throw new ApplicationException("CloseExternalConnection failed.", ex);
            }
        }
    }
}
