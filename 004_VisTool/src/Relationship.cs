/*
 * Describes a named join between two tables, with its cardinality, a join snippet and matching key
 * lists. The constructor looks up both tables through the map, which throws for an unknown name,
 * and registers itself on the source table. It builds key Fields and Columns in the order of the
 * given names, so the i-th from key pairs with the i-th to key.
 */
using System.Collections.Generic;
using System.Data.OleDb;

namespace VisTool
{
	public class Relationship
	{
		public CardinalityType Cardinality;
		public string RelationName;
		private DataMap map;
		public string JoinSnippet;
		public List<Field> FromKeyFields = new List<Field>();
		public List<Field> ToKeyFields = new List<Field>();
		public Table FromTable;
		public Table ToTable;
		public string FromTableName;                                //From table name
		public string ToTableName;                       //To table name
		public List<Column> FromKeys = new List<Column>(); //Columns record
		public List<Column> ToKeys = new List<Column>();  //Columns record
	
		public Relationship(string relationName, string fromTableName, string toTableName, CardinalityType cardinality, string joinSnippet, List<string> fromKeyNames, List<string> toKeyNames, DataMap map)
		{
			this.map = map;
			this.RelationName = relationName;
			this.FromTableName = fromTableName;
			this.ToTableName = toTableName;
			this.Cardinality = cardinality;
			this.JoinSnippet = joinSnippet;

			this.FromTable = map.getTable(fromTableName);
			this.FromTable.addRelationship(this);
			this.ToTable = map.getTable(toTableName);

			foreach(string s in fromKeyNames) 
			{
				this.FromKeyFields.Add(new Field{prefix = fromTableName, tableName = fromTableName, fieldName = s});
				// getColumn gives null for a name the table lacks, and that null is added to
				// FromKeys as is.
				Column f = this.FromTable.getColumn(s);
				FromKeys.Add(f);
			}
			foreach(string s in toKeyNames) 
			{
				this.ToKeyFields.Add(new Field{prefix = toTableName, tableName = toTableName, fieldName = s});
				Column f = this.ToTable.getColumn(s);
				this.ToKeys.Add(f);
      
			}
		}
  	}
}
