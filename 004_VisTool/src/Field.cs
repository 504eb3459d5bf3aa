/*
 * Names one selected field and renders it as SQL select text: prefix.field, wrapped in parentheses
 * with AS alias when aliased, or the raw expression AS alias for aggregates.
 */
namespace VisTool
{
	public struct Field
	{
		public string prefix;//table prefix.
		public string tableName;//table name.
		public string fieldName;//fields name to be returned.
		public string alias;
		public bool isAggregate;


		public override string ToString()
		{
			if (!isAggregate)
			{
				if (!string.IsNullOrEmpty(alias))
					return "(" + prefix + "." + fieldName + ") AS " + alias;
				else
					return prefix + "." + fieldName;
			}
			else
				return fieldName + " AS "+ alias;
		}

	}
}
