/*
 * Exception for database operations, passing its error code and message through to
 * SignageWinException.
 */
namespace SignageWin.Exceptions
{
	/// <summary>
	/// データベース操作に関する例外
	/// </summary>
	public class DatabaseException : SignageWinException
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="ErrorCode"></param>
		/// <param name="Message"></param>
		public DatabaseException( string ErrorCode, string Message ) : base( ErrorCode, Message )
		{
			;
		}
	}
}
