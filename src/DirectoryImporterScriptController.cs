using System;
using System.IO;
using System.Runtime.InteropServices;
using TrackIt.Core.BOM.SystemLog;
using TrackIt.Core.SystemLog;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Import Script Support
	/// </summary>
	[ComVisible( true )]
	public class DirectoryImporterScriptController
	{
		private const int ScriptEnvironmentErrorMetadataId = 7056;
		private const int ScriptExecutionErrorMetadataId = 7055;
		private const int ScriptExecutionErrorDetailsMetadataId = 7087;

		private const string ScriptLanguage = "VBScript";
		private readonly MSScriptControl.ScriptControlClass _script;
		
		/// <summary>
		/// Gets or sets the script text to be executed.
		/// </summary>
		/// <value>The script text.</value>
		public string ScriptText{ get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance should be skipped during import.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance should be skipped; otherwise, <c>false</c>.
		/// </value>
		public bool ShouldSkip { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="DirectoryImporterScriptController"/> class.
		/// </summary>
		public DirectoryImporterScriptController()
		{
			_script = new MSScriptControl.ScriptControlClass();
		}

		/// <summary>
		/// Runs the script.
		/// </summary>
		public void Run()
		{
			// A null or empty script is a no-op, so ShouldSkip keeps its current value.
			if( string.IsNullOrEmpty( ScriptText ) )
			{
				return;
			}

			try
			{
				_script.Language = ScriptLanguage;
				// The object is registered as a global named ScriptControlMacro, so VBScript calls
				// GetDsField, SetTIField and SetSkip as bare names; those public names form the
				// script contract.
				_script.AddObject( "ScriptControlMacro", this, true );
				_script.AddCode( ScriptText );
			}
			catch( Exception e )
			{
				// A null Error means the failure came from setting up the script control rather
				// than from the script text, so no line or column is available.
				if( _script.Error == null )
				{
					SystemLogHelper.Create( Context.GenericError, EventType.Error, ScriptEnvironmentErrorMetadataId, new string[0], ErrorUtility.GetExceptionReport( e ) );
				}
				else
				{
					// Script errors are logged with their line, column and description and are not
					// rethrown, so the import goes on.
					SystemLogHelper.Create( Context.GenericError, EventType.Error, ScriptExecutionErrorMetadataId, ScriptExecutionErrorDetailsMetadataId, _script.Error.Line.ToString(), _script.Error.Column.ToString(), _script.Error.Description );
				}
			}
		}

		/// <summary>
		/// Delegate handler to get a field from AD
		/// </summary>
		/// <param name="fieldName">name of a field</param>
		/// <returns>A string containing value for that field.</returns>
		public delegate string GetFieldDelegate( string fieldName );

		/// <summary>
		/// Event to get a field in AD
		/// </summary>
		public event GetFieldDelegate GetField;

		/// <summary>
		/// Exposed through scriptcontorl object to get a field in AD.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public string GetDsField( string name )
		{
			// With no subscriber, scripts get null back for every field.
			if( GetField == null )
			{
				return null;
			}

			return GetField( name );
		}

		/// <summary>
		/// Delegate handler to set a field to TrackIt
		/// </summary>
		/// <param name="fieldName"></param>
		/// <param name="value"></param>
		public delegate void SetFieldDelegate( string fieldName, string value );

		/// <summary>
		/// Event to set a field
		/// </summary>
		public event SetFieldDelegate SetField;

		/// <summary>
		/// Exposed through scriptcontrol to set a field
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">value of the field</param>
		public void SetTIField( string name, string value )
		{
			// With no subscriber, field writes from the script are silently dropped.
			if( SetField != null )
			{
				SetField( name, value );
			}
		}

		/// <summary>
		/// Exposed through ScriptControl to indicate if this instance should be skipped while importing.
		/// </summary>
		/// <param name="flag">if set to <c>true</c> [flag].</param>
		public void SetSkip( bool flag )
		{
			ShouldSkip = flag;
		}
	}
}
