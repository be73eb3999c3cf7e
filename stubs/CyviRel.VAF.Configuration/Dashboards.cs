// Stand-in for the configuration framework's dashboards: a domain node's dashboard built from
// texts, panels, lists and custom HTML, rendered as the HTML page the admin shows.
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace CyviRel.VAF.Configuration.Domain.Dashboards
{
	/// <summary>
	/// A piece of a dashboard, rendered as HTML.
	/// </summary>
	public abstract class DashboardContent
	{
		/// <summary>Writes the content's HTML.</summary>
		public abstract void Render( StringBuilder html );

		public override string ToString()
		{
			var html = new StringBuilder();
			this.Render( html );
			return html.ToString();
		}

		/// <summary>Text as HTML: escaped, with its line breaks kept.</summary>
		protected static string Encode( string text )
		{
			return WebUtility.HtmlEncode( text ?? "" ).Replace( "\r\n", "\n" ).Replace( "\n", "<br />" );
		}


	}

	/// <summary>
	/// Contents shown one after the other.
	/// </summary>
	public class DashboardContentCollection : DashboardContent
	{
		private readonly List<DashboardContent> contents = new List<DashboardContent>();

		public int Count => this.contents.Count;

		public void Add( DashboardContent content )
		{
			this.contents.Add( content );
		}

		public override void Render( StringBuilder html )
		{
			foreach( var content in this.contents )
				content?.Render( html );
		}
	}

	/// <summary>
	/// HTML given as it is.
	/// </summary>
	public class DashboardCustomContent : DashboardContent
	{
		public DashboardCustomContent( string html )
		{
			this.Html = html;
		}

		public string Html { get; }

		public override void Render( StringBuilder html )
		{
			html.Append( this.Html );
		}
	}

	/// <summary>
	/// Plain text.
	/// </summary>
	public class DashboardText : DashboardContent
	{
		public DashboardText()
		{
		}

		public DashboardText( string text )
		{
			this.Text = text;
		}

		public string Text { get; set; }

		public override void Render( StringBuilder html )
		{
			html.Append( "<p>" ).Append( Encode( this.Text ) ).Append( "</p>" );
		}
	}

	/// <summary>
	/// A panel: a title, a status and what is inside.
	/// </summary>
	public class DashboardPanel : DashboardContent
	{
		public string Title { get; set; }

		public DashboardContent InnerContent { get; set; }

		public DomainStatusSummary StatusSummary { get; set; }

		public override void Render( StringBuilder html )
		{
			html.Append( "<div class=\"panel\"" );
			if( this.StatusSummary != null )
			{
				html.Append( " data-status=\"" ).Append( this.StatusSummary.Status ).Append( "\"" );
				if( !string.IsNullOrEmpty( this.StatusSummary.Description ) )
					html.Append( " title=\"" ).Append( WebUtility.HtmlEncode( this.StatusSummary.Description ) ).Append( "\"" );
			}
			html.Append( ">" );
			if( this.Title != null )
				html.Append( "<h3>" ).Append( Encode( this.Title ) ).Append( "</h3>" );
			if( !string.IsNullOrEmpty( this.StatusSummary?.Label ) )
				html.Append( "<span class=\"status-label\">" ).Append( Encode( this.StatusSummary.Label ) ).Append( "</span>" );
			this.InnerContent?.Render( html );
			html.Append( "</div>" );
		}
	}

	/// <summary>
	/// A list of items.
	/// </summary>
	public class DashboardList : DashboardContent
	{
		public List<DashboardListItem> Items { get; } = new List<DashboardListItem>();

		public override void Render( StringBuilder html )
		{
			html.Append( "<ul>" );
			foreach( var item in this.Items )
				item.Render( html );
			html.Append( "</ul>" );
		}
	}

	/// <summary>
	/// An item of a list: a title and what is inside.
	/// </summary>
	public class DashboardListItem : DashboardContent
	{
		public string Title { get; set; }

		public DashboardContent InnerContent { get; set; }

		public override void Render( StringBuilder html )
		{
			html.Append( "<li><strong>" ).Append( Encode( this.Title ) ).Append( "</strong>" );
			this.InnerContent?.Render( html );
			html.Append( "</li>" );
		}
	}

	/// <summary>
	/// A domain node's status dashboard: its contents as an HTML page, which the admin reloads
	/// every RefreshInterval seconds when that is set.
	/// </summary>
	public class StatusDashboard
	{
		public DashboardContentCollection Contents { get; } = new DashboardContentCollection();

		/// <summary>Seconds between reloads; none when 0.</summary>
		public int RefreshInterval { get; set; }

		public override string ToString()
		{
			var html = new StringBuilder( "<!DOCTYPE html><html><head><meta charset=\"utf-8\" />" );
			if( this.RefreshInterval > 0 )
				html.Append( "<meta http-equiv=\"refresh\" content=\"" ).Append( this.RefreshInterval ).Append( "\" />" );
			html.Append( "</head><body>" );
			this.Contents.Render( html );
			html.Append( "</body></html>" );
			return html.ToString();
		}
	}
}
