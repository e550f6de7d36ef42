/*
 * Holds one parsed piece of an expression: its text, its element type, and whether it uses
 * qualified notation. It is built either from raw text or from a Token, and the evaluator switches
 * on ElementType to decide how each element is handled.
 */
using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
	public class Element
	{
		#region global variables

		private string strValue;
		private ElementType type;
		private bool isQualified;

		#endregion

		#region constructors

		/// <summary>
		/// The type stays at the enum's default until it is set through ElementType.
		/// </summary>
		public Element(string strValue)
		{
			this.strValue = strValue;
			this.isQualified = false;
		}

		public Element(Token token)
		{
			this.strValue = token.StrValue;
			this.type = token.ElementType;
			this.isQualified = token.IsQualified;
		}

		#endregion

		#region properties

		public string StrValue
		{
			get { return strValue; }
			set { strValue = value; }
		}

		public ElementType ElementType
		{
			get { return type; }
			set { type = value; }
		}

		#endregion

		#region override methods

		public override string ToString()
		{
			return this.strValue;
		}

		#endregion

		#region helper methods

		public bool IsNull
		{
			get { return (this.ElementType == ElementType.Null); }
		}

		/// <summary>
		/// Element is using qualified notation (i.e. Pet.Count)
		/// </summary>
		public bool IsQualified
		{
			get { return isQualified; }
			set { isQualified = value; }
		}

		#endregion
	}
}
