namespace CyviRel.GroundLink
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.Serialization;
  using CyviRel.Extensibility.Applications;
  using CyviRel.Extensibility.ExternalRepositories;
  using Newtonsoft.Json;

  /// <summary>
  ///   Response to a cloud agent ping.
  /// </summary>
  [Serializable]
  public class CloudAgentPingResponse
  {
    /// <summary>
    ///   True if remote applications are connected.
    /// </summary>
    public bool RemoteApplicationFound
    {
      get;
      set;
    }

    /// <summary>
    ///   Gets or sets the created.
    /// </summary>
    /// <value>
    ///   The created.
    /// </value>
    public DateTime Created
    {
      // The initializer runs on construction, so the timestamp is the local time of the side that
      // created the response, not the side that reads it.
      get;
      set;
    } = DateTime.Now;
  }

  /// <summary>
  ///   Information sent by a ground client when pinging the cloud agent.
  /// </summary>
  [Serializable]
  public class GroundClientPingInfo
  {
    /// <summary>
    ///   Gets or sets the remoting ID of the ground client.
    /// </summary>
    public string RemotingId
    {
      get;
      set;
    }

    /// <summary>
    ///   Gets or sets the creation time.
    /// </summary>
    public DateTime Created
    {
      // Local time of the creating side; it is not converted to UTC.
      get;
      set;
    } = DateTime.Now;

    /// <summary>
    ///   Initializes a new instance of the <see cref="GroundClientPingInfo"/> class.
    /// </summary>
    /// <param name="remotingId">The remoting ID of the ground client.</param>
    public GroundClientPingInfo( string remotingId )
    {
      RemotingId = remotingId;
    }
  }

  /// <summary>
  /// Holds the server connection settings.
  /// </summary>
  [Serializable ]
  public class CyviRelConnectionSettings
  {
    /// <summary>
    /// RPC Protocol sequence for vault connection
    /// </summary>
    public string ProtocolSequence { get; set; }
    /// <summary>
    /// Server network address where MFServerApplication is running
    /// </summary>
    public string NetworkAddress { get; set; }
    /// <summary>
    /// RPC Endpoint to MFServerApplication
    /// </summary>
    public int Endpoint { get; set; }
    /// <summary>
    /// Indicates whether MFServerApplication connection is encrypted or not.
    /// </summary>
    public bool Encrypted { get; set; }

    /// <summary>
    /// Clones this instance.
    /// </summary>
    public CyviRelConnectionSettings Clone()
    {
      // All members are value types or strings, so a member-wise copy is independent of the
      // original.
      return new CyviRelConnectionSettings
      {
        ProtocolSequence = ProtocolSequence,
        NetworkAddress = NetworkAddress,
        Endpoint = Endpoint,
        Encrypted = Encrypted
      };
    }
  }

  /// <summary>
  /// Represents remote connection for a ground client.
  /// </summary>
  [Serializable ]
  public class RemoteApplicationInfo : IEquatable< RemoteApplicationInfo >
  {
    /// <summary>
    /// Gets or sets the vault GUID of the remote Vault Application.
    /// </summary>
    public Guid VaultGuid
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the name of the remote vault.
    /// </summary>
    public string VaultName
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the application GUID of the remote Vault Application.
    /// </summary>
    public Guid ApplicationGuid
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the name of the remote application.
    /// </summary>
    public string ApplicationName
    {
      get; set;
    }
    /// <summary>
    ///   Gets or sets the connection settings.
    /// </summary>
    public CyviRelConnectionSettings ConnectionSettings
    {
      get;
      set;
    }
    /// <summary>
    /// Gets or sets the remoting ID of the remote Vault Application.
    /// </summary>
    public string RemotingId
    {
      get; set;
    }

    /// <summary>
    ///   Vault GUID and Name inside one RemoteVaultInfo structure
    /// </summary>
    public RemoteVaultInfo RemoteVaultInfo
    {
      get
      {
        // A new RemoteVaultInfo is built on every read, so changing the returned object never
        // changes this instance.
        return new RemoteVaultInfo( VaultGuid, VaultName );
      }
      set
      {
        // A null value resets the vault GUID to empty and the name to null, rather than throwing.
        VaultGuid = value == null ? new Guid() : value.Guid;
        VaultName = value == null ? null : value.Name;
      }
    }

    /// <summary>
    ///   Clones this instance.
    /// </summary>
    /// <returns>
    ///   A clone of this object.
    /// </returns>
    public RemoteApplicationInfo Clone()
    {
      // Connection settings are deep-copied so the clone can be changed on its own; the other
      // members are values or strings.
      return new RemoteApplicationInfo
      {
        VaultGuid = VaultGuid,
        VaultName = VaultName,
        ApplicationGuid = ApplicationGuid,
        ApplicationName = ApplicationName,
        RemotingId = RemotingId,
        ConnectionSettings = ConnectionSettings == null ? null : ConnectionSettings.Clone()
      };
    }

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <returns>
    /// True if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
    /// </returns>
    /// <param name="other">An object to compare with this object.</param>
    public bool Equals( RemoteApplicationInfo other )
    {
      if( other == null )
      {
        return false;
      }

      // Identity is the vault GUID plus the application GUID; names, remoting ID and connection
      // settings are ignored, so two registrations of one application in one vault compare equal.
      return this.VaultGuid == other.VaultGuid && this.ApplicationGuid == other.ApplicationGuid;
    }

    /// <summary>
    /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals( object obj )
    {
      RemoteApplicationInfo rc = obj as RemoteApplicationInfo;
      return rc == null ? false : Equals( rc );
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public override int GetHashCode()
    {
      // Hashes the same two GUIDs that Equals compares, keeping hash and equality consistent; for
      // example, empty vault and application GUIDs give the hash of two zero GUIDs joined as text.
      return string.Format( "{0}{1}", VaultGuid, ApplicationGuid ).GetHashCode();
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return "Remote Vault: " + VaultName + " " + VaultGuid.ToString( "B" ) + "\n" +
             "Remote Application: " + ApplicationName + " " + ApplicationGuid.ToString( "B" ) + "\n" +
             "Remoting ID: " + RemotingId;
    }

  }


  /// <summary>
  /// Represents a remote connection.
  /// </summary>
  [Serializable]
  [DataContract]
  public class RemoteConnectionInfo
  {
    /// <summary>
    /// Gets or sets the vault GUID.
    /// </summary>
    [DataMember]
    public Guid VaultGuid
    {
      get; set;
    }

    /// <summary>
    /// Gets or sets the application GUID.
    /// </summary>
    [DataMember]
    public Guid ApplicationGuid
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the service GUID.
    /// </summary>
    [DataMember]
    public Guid ServiceGuid
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the remote service GUID.
    /// </summary>
    [DataMember]
    public Guid RemoteServiceGuid
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the connection ID.
    /// </summary>
    [DataMember]
    public string Id
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the repository connection declaration.
    /// </summary>
    [DataMember]
    public SerializableRepositoryConnectorDeclaration Declaration
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the connection info.
    /// </summary>
    [DataMember]
    public ConnectionInfo ConnectionInfo
    {
      get;
      set;
    }

    /// <summary>
    /// Gets a name for the configuration.
    /// </summary>
    public string Name
    {
      get
      {
        // Falls back to Id when there is no declaration or it has no display name; the result can
        // still be null if Id is null too.
        return Declaration?.DisplayName ?? Id;
      }
    }
  }


  /// <summary>
  /// Holds information about a remote ground service.
  /// </summary>
  [Serializable]
  [DataContract]
  public class RemoteServiceInfo : IEquatable< RemoteServiceInfo >
  {
    /// <summary>
    /// Gets or sets the vault GUID for remote Vault Application.
    /// </summary>
    [DataMember]
    public Guid VaultGuid
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the name of the remote Vault Application or empty for the built-in.
    /// </summary>
    [DataMember]
    public string VaultName
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the application GUID for the remote Vault Application.
    /// </summary>
    [DataMember]
    public Guid ApplicationGuid
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the application name for the remote Vault Application.
    /// </summary>
    [DataMember]
    public string ApplicationName
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the version of the remote Vault Application.
    /// </summary>
    [DataMember]
    public string Version
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the description of the remote Vault Application.
    /// </summary>
    [DataMember]
    public string Description
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the publisher of the remote Vault Application.
    /// </summary>
    [DataMember]
    public string Publisher
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets this service's GUID.
    /// </summary>
    [DataMember]
    public Guid Guid
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the GUID on the other end of this service.
    /// </summary>
    [DataMember]
    public Guid RemoteGuid
    {
      get; set;
    }
    /// <summary>
    /// Gets or sets the name of this service.
    /// </summary>
    [DataMember]
    public string Name
    {
      get; set;
    }

    /// <summary>
    /// The optional fully qualified name to the domain definition to use for this remote service. If not set, the application ID and service ID are used to name the definition.
    /// </summary>
    [DataMember]
    public string DomainDefinition
    {
      get;
      set;
    }

    /// <summary>Creates a Json serializable name/value pair.
    /// </summary>
    /// <param name="connectionInfo">RemoteConnectionInfo</param>
    /// <param name="connection">IRepositoryConnection</param>
    public void AddConnection( RemoteConnectionInfo connectionInfo, IRepositoryConnection connection )
    {
      // Connections can be null after deserialization or assignment, since the field initializer
      // does not run in every case, so it is rebuilt here before the add.
      if( Connections == null )
      {
        Connections = new List< Tuple< string, IRepositoryConnection > >();
      }
      // The connection info is stored as JSON text so the list stays serializable; the connection
      // object beside it is kept as a reference.
      var name = JsonConvert.SerializeObject( connectionInfo );
      Connections.Add( new Tuple< string, IRepositoryConnection >( name, connection) );
    } 

    /// <summary>Returns tuples where Item1 is the deserialized RemoteConnectionInfo
    /// and Item2 is the IRepositoryConnection.
    /// </summary>
    public IEnumerable< Tuple< RemoteConnectionInfo, IRepositoryConnection > > GetConnections()
    {
      if( Connections == null )
      {
        // A null list yields no items rather than throwing.
        yield break;
      }

      foreach( Tuple< string, IRepositoryConnection > t in Connections )
      {
        // Each read deserializes again, so the returned RemoteConnectionInfo is a fresh copy and
        // editing it does not change the stored text.
        RemoteConnectionInfo info = JsonConvert.DeserializeObject< RemoteConnectionInfo >( t.Item1 )
         ;
            yield return new Tuple< RemoteConnectionInfo, IRepositoryConnection > ( info, t.Item2 );
          }
    }
    /// <summary>
    /// Clears the remote connection references.
    /// </summary>
    public void ClearRemoteConnectionReferences()
    {
      // Only the connection references are cleared; the serialized info stays so the entries can
      // still be listed. A null Connections has nothing to clear.
      if( Connections == null )
      {
        return;
      }
      for( int i = 0; i < Connections.Count; i++ )
      {
        Tuple< string, IRepositoryConnection > decl = Connections[ i ];
        Connections[ i ] = new Tuple< string, IRepositoryConnection >( decl.Item1, null );
      }
    }
    /// <summary>
    /// Gets the fully qualified name that <see cref="ApplicationGuid"/> and <see cref="Guid"/> names are used only if <see cref="DomainDefinition"/> is not set. 
    /// These combined are also used as a key if both application ID and service ID are in use.
    /// </summary>
    /// <returns>The fully qualified name for a domain definition.</returns>
    public string GetDefaultDomainDefinitionKey()
    {
      // The "N" format gives 32 hex digits with no dashes, so the key is two such blocks joined by
      // a dot, 65 characters in all.
      return $"{ApplicationGuid.ToString( "N" )}.{Guid.ToString( "N" )}";
    }

    /// <summary>
    /// Serialized list of connection configuration info for each remote connection.
    /// </summary>
    /// <remarks>Item1 = RemoteConnectionInfo, Item2 = IRepositoryConnection.</remarks>
    [IgnoreDataMember]
    public List< Tuple< string, IRepositoryConnection > > Connections
    {
      // IgnoreDataMember keeps the live connection references out of data-contract serialization;
      // binary serialization through Serializable still includes this list.
      get; set;
    } = new List< Tuple< string, IRepositoryConnection > >();

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <returns>
    /// True if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
    /// </returns>
    /// <param name="other">An object to compare with this object.</param>
    public bool Equals( RemoteServiceInfo other )
    {
      if( other == null )
      {
        return false;
      }

      // Identity is the vault GUID plus this service's GUID; the application GUID, names and
      // connections are ignored.
      return this.VaultGuid == other.VaultGuid && this.Guid == other.Guid;
    }

    /// <summary>
    /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals( object obj )
    {
      RemoteServiceInfo rc = obj as RemoteServiceInfo;
      return rc == null ? false : Equals( rc );
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public override int GetHashCode()
    {
      // Hashes the same pair that Equals compares, so instances can be used as dictionary keys, as
      // in InitializeRemoteRepositoryServices.
      return string.Format( "{0}{1}", VaultGuid, Guid ).GetHashCode();
    }

    /// <summary>
    /// Clones this instance.
    /// </summary>
    /// <returns>
    /// A clone of this object.
    /// </returns>
    public RemoteServiceInfo Clone()
    {
      // The connection list is copied but its tuples are shared, so both instances point to the
      // same connection objects; a null list stays null.
      return new RemoteServiceInfo
      {
        VaultGuid = VaultGuid,
        VaultName = VaultName,
        ApplicationGuid = ApplicationGuid,
        ApplicationName = ApplicationName,
        Version = Version,
        Description = Description,
        Publisher = Publisher,
        Guid = Guid,
        Name = Name,
        RemoteGuid = RemoteGuid,
        DomainDefinition = DomainDefinition,
        Connections = Connections?.ToList()
      };
    }
  }

  /// <summary>
  /// Structure containing one Vault GUID-name pair
  /// </summary>
  public class RemoteVaultInfo : IEquatable< RemoteVaultInfo >
  {
    /// <summary>
    /// Gets or sets the GUID for the vault.
    /// </summary>
    public Guid Guid
    {
      get; set;
    }

    /// <summary>
    /// Gets or sets the name for the vault.
    /// </summary>
    public string Name
    {
      get; set;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteVaultInfo"/> class.
    /// </summary>
    public RemoteVaultInfo()
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteVaultInfo"/> class.
    /// </summary>
    /// <param name="guid">The GUID of the vault.</param>
    /// <param name="name">The display-name of the vault.</param>
    public RemoteVaultInfo( Guid guid, string name )
    {
      Guid = guid;
      Name = name;
    }

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <returns>
    /// True if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
    /// </returns>
    /// <param name="other">An object to compare with this object.</param>
    public bool Equals( RemoteVaultInfo other )
    {
      if( other == null )
      {
        return false;
      }

      // Only the GUID decides equality; two entries with different names but the same GUID are
      // equal.
      return this.Guid == other.Guid;
    }

    /// <summary>
    /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals( object obj )
    {
      RemoteVaultInfo rc = obj as RemoteVaultInfo;
      return rc == null ? false : Equals( rc );
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public override int GetHashCode()
    {
      return Guid.GetHashCode();
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return $"Remote Vault: {Name} {Guid.ToString( "B" )}";
    }
  }
}
