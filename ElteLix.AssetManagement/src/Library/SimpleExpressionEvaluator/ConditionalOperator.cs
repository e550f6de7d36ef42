/*
 * A conditional token ("?" or ":") carrying CondGoto, the element index that evaluation jumps to;
 * the copy constructor copies it, so Clone keeps the jump target.
 */
namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
	/// <summary>
	/// Conditional Operator
	/// </summary>
	public class ConditionalOperator : Token
	{
		private int condGoto;

		public ConditionalOperator() 
		{
		}

		public ConditionalOperator(string operatorString) : base (operatorString) 
		{
		}

		public ConditionalOperator(ConditionalOperator token) : base(token)
		{
			this.CondGoto = token.CondGoto;
		}

		public int CondGoto
		{
			get { return condGoto; }
			set { condGoto = value; }
		}

		public override object Clone()
		{
			return new ConditionalOperator(this);
		}
	}
}
