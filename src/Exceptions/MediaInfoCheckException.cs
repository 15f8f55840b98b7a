/*
 * Exception for a failed media-information check; the message-only constructor fills in the error
 * code INVALID_CONTENT, and both constructors forward to SignageWinException.
 */
namespace SignageWin.Exceptions
{
	/// <summary>
	/// メディア情報をチェックする際に発生する例外
	/// </summary>
	public class MediaInfoCheckException : SignageWinException
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="Message"></param>
		public MediaInfoCheckException( string Message ) : this( "INVALID_CONTENT", Message )
		{
			;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="ErrorCode"></param>
		/// <param name="Message"></param>
		public MediaInfoCheckException( string ErrorCode, string Message ) : base( ErrorCode, Message )
		{
			;
		}
	}
}
