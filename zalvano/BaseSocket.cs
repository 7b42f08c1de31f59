/*
 * Base class for a socket that a manager polls. The manager gives it an id and a reference to
 * itself through SetId, then calls Poll again and again. Poll checks, without waiting, whether the
 * socket is readable or writable, as chosen by the event mask, and calls the overridable OnNotify
 * for each ready direction. Subclasses do their I/O in OnNotify and judge its return code in
 * PollResult; a false result makes Poll ask the manager to destroy this socket.
 */
using UnityEngine;
using System;
using System.Net.Sockets;

namespace zalvano
{
	public class BaseSocket
	{
		//-------------型宣言

		//ソケット状態通知[戻り値]
		public enum SocketReturnCode
		{
			ERROR		= -1, //汎用的なエラー
			OK			= 0, //通常
			DISCONNECT	= 1,	//切断処理の要求
			AGAIN		= 2,	//ソケットバッファがいっぱいで、指定バイト数分進まなかった。
		};

		//ソケットイベント監視フラグ
		public enum	EventFlag
		{
			/// <summary>
			/// Bit values, so READ | WRITE (3) watches both directions; Poll tests each bit on its
			/// own.
			/// </summary>
			READ	= 1 << 0,
			WRITE	= 1 << 1,
		};

		//--------------メンバ変数

		//通信元識別子(ここで表すのは通信相手なので自分のアドレス)
		protected Socket			m_sd;

		//connect待ち兼復帰管理クラス(サーバ的に動作する場合に使用する)
		protected SocketConnector	m_Connector;
		
		//ソケットにアクセスするためのキー１
		//セット者: SocketManager
		protected uint				m_uiId;

		//-------------イベント通知抑制フラグ群

		//poll()で監視する対象
		protected EventFlag			m_EventFlag;

		//削除フラグ(true: 破棄したい)
		protected bool				m_bDestroy;

		//--非ブロッキングモードで送信・受信が完了していない場合に、次のアプリ通知方法を決まる。
		//false: 通信が完了するまでpollをブロックし、通信完了後、通知する。【デフォルト】
		//true: pollをブロックせず、pollの処理を返す。
		bool						m_bNonBlocking;

		//適切なタイミングで通知を受け取れないので、ユーザ側で通知を受け取り止めたいタイミングでフラグを立てる。[READ専用]
		//onNotify()の処理に入った時に参照するので、onNotify()の中でフラグを変更しても今回のpoll()は変更された指定のonNofy()は即座に通知される。
		//- true: READ通知を受け取らない
		//- false: READ通知を受け取る【デフォルト】
		bool						m_bStopReadNotify;

		int							m_BlockTimeout;
		protected SocketManager		m_refSocketManager;

		//-------------メンバ関数

		public BaseSocket()
		{
			// MaxValue means no id has been assigned yet; SetId replaces it.
			m_uiId				= UInt32.MaxValue;

			m_sd				= null;
			m_bNonBlocking		= false;
			m_bStopReadNotify 	= false;
			m_EventFlag 		= (EventFlag)0x00;
			m_BlockTimeout		= 0;
			m_bDestroy			= false;
			m_refSocketManager	= null;

			// A new socket watches reads only until SetEvent is called again.
			SetEvent( EventFlag.READ );
		}

		//ソケットを削除する。
		public int Close()
		{
			if( null != m_sd )
			{
				m_sd.Close();
			}
			// With m_sd null, Poll returns at once and EnableNonBlocking returns ERROR.
			m_sd = null;

			return 0;
		}
		
		//ソケットがクローズされた時に呼び出す。上の継承クラスでオーバーライドすること。
		public virtual void OnClosed()
		{
		}

		//ソケットイベント受信時のコールバック(継承クラスでオーバーライドします）
		protected virtual SocketReturnCode OnNotify(bool bRead)
		{
			return SocketReturnCode.OK;
		}

		//削除フラグを返す
		public bool IsDestroy()
		{
			return m_bDestroy;
		}
		
		//--------------セット系

		public void Destroy()
		{
			m_bDestroy = true;
		}
		
		//ブロッキングモードを手動で切り替える
		public SocketReturnCode EnableNonBlocking( bool on, int milliSec )
		{
			SocketReturnCode code = SocketReturnCode.ERROR;

			if( null == m_sd )
			{
				return code;
			}

			try
			{
				// Blocking is the inverse of on; timeouts are applied only when switching back to
				// blocking mode.
				m_sd.Blocking = !on;
				
				if( !on )
				{
					m_sd.SendTimeout	= milliSec;
					m_sd.ReceiveTimeout	= milliSec;
				}
				
				m_BlockTimeout		= milliSec;
				m_bNonBlocking		= on;
				code				= SocketReturnCode.OK;
			}
			catch( System.Exception ex )
			{
				// On an exception the fields stay unchanged and ERROR is returned.
				System.Console.WriteLine( ex.GetType().FullName + "の例外が発生しました。" );
			}
			
			return code;
		}

		internal void SetId( uint id, SocketManager refManager )
		{
			m_uiId				= id;
			m_refSocketManager	= refManager;
		}

		//監視対象イベントをセットする
		//モデル: イベント生成
		public void SetEvent( EventFlag ev )
		{
			// This replaces the whole mask, so SetEvent(WRITE) after the constructor stops read
			// watching.
			m_EventFlag = ev;
		}

		//呼び出し済みのソケットをセットする
		//モデル: イベント生成
		public void SetConnector( SocketConnector i_pConnector )
		{
			m_Connector = i_pConnector;
		}
		
		//--------------ゲット系

		//ソケット識別子
		//用途: 子ソケットのconnectイベント通知リレーなどで使用する
		public uint GetId()
		{
			return m_uiId;
		}

		//--------------その他
		
		//read/writeの状態を監視し、発火すればOnNotify()を呼び出す
		internal void Poll()
		{
			if( null == m_sd ) { return; }

			//-----read

			if( 0 < (m_EventFlag & EventFlag.READ) 
				&& (m_sd.Poll( 0, SelectMode.SelectRead )) )
			{
				SocketReturnCode code = SocketReturnCode.OK;
				
				// While reads are suppressed, readiness is ignored and neither OnNotify nor
				// PollResult runs.
				if( !m_bStopReadNotify )
				{
					code = OnNotify( true );

					if( !PollResult( true, code ) )
					{
						m_refSocketManager.DestroySocket( this );
					}
				}
			}

			//-----write

			if( 0 < (m_EventFlag & EventFlag.WRITE) )
			{
				SocketReturnCode code = SocketReturnCode.OK;

				// A timeout of 0 makes this check return immediately instead of waiting.
				if( m_sd.Poll( 0, SelectMode.SelectWrite ) )
				{
					code = OnNotify( false );

					if( !PollResult( false, code ) )
					{
						m_refSocketManager.DestroySocket( this );
					}
				}
			}
		}

		//poll内で、onNotify()のリターンコードを受けて、以降の処理をキャンセルしたい時にオーバーライドする
		protected virtual bool PollResult( bool bRead, SocketReturnCode code )
		{
			// The default keeps the socket for every code, including ERROR and DISCONNECT.
			return true;
		}
	};
};
