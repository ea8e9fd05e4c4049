/*
 * Describes one table's part in a version commit: its name, the column that identifies its rows,
 * whether it is a relation table, whether the new data has relation rows, and whether a temporary
 * version was written. Name and identifier are fixed at construction. The three flags can be
 * changed later by the owning entity.
 */
namespace Veldabex.BizObjects.Versioning;

public class VersionCommitInfo
{
	private string _tableName;

	private string _tableIdentifier;

	private bool _isRelationTable;

	private bool _hasRelations;

	private bool _hasTempVersions;

	public string TableName => _tableName;

	public string TableIdentifier => _tableIdentifier;

	public bool HasRelations
	{
		get
		{
			return _hasRelations;
		}
		set
		{
			_hasRelations = value;
		}
	}

	public bool HasTempVersions
	{
		get
		{
			return _hasTempVersions;
		}
		set
		{
			_hasTempVersions = value;
		}
	}

	public bool IsRelationTable
	{
		get
		{
			return _isRelationTable;
		}
		set
		{
			_isRelationTable = value;
		}
	}

	public VersionCommitInfo(string tableName, string tableIdentifier, bool isRelationTable = false, bool hasRelations = false, bool hasTempVersions = false)
	{
		_tableName = tableName;
		_tableIdentifier = tableIdentifier;
		_isRelationTable = isRelationTable;
		_hasRelations = hasRelations;
		_hasTempVersions = hasTempVersions;
	}
}
