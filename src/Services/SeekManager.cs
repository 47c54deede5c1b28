using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace MovieMaker.Bll.Services
{
	/// <summary>
	/// Runs seeks one at a time on a background loop, keeping only the most recently posted
	/// position.
	/// </summary>
	public class SeekManager
	{
		private ConcurrentStack<int> _PositionStack;

		private IPCContainer m_ipcContainer = null;
		private ILog m_logger = null;

		private Task _SeekTask;
		private CancellationTokenSource _TokenSource;
		private EPort m_ePort;

		public SeekManager(IPCContainer in_ipcContainer, EPort in_ePort, ILog in_logger)
		{
			m_ipcContainer = in_ipcContainer;
			m_logger = in_logger;
			m_ePort = in_ePort;

			_PositionStack = new ConcurrentStack<int>();
		}

		/// <summary>
		/// 启动
		/// </summary>
		public void Start()
		{
			if(null != _TokenSource &&
				!_TokenSource.IsCancellationRequested &&
				null != _SeekTask &&
				!_SeekTask.IsCompleted)
			{
				//停止
				Stop();
			}
			_PositionStack.Clear();

			// Each loop keeps the token of its own start, so a loop left from an earlier start
			// ends when that start is stopped and never takes up a later one.
			_TokenSource = new CancellationTokenSource();
			var token = _TokenSource.Token;
			_SeekTask = Task.Factory.StartNew(() => SeekMethod(token));
		}

		/// <summary>
		/// 停止
		/// </summary>
		public void Stop()
		{
			//seek任务等待至完成40*50=2秒
			int count = 0;
			// Waits for a pending position to be taken. count runs from 0 to 40, so the wait is at
			// most 41 × 50 ms = 2050 ms.
			while(_PositionStack.Count > 0 && count++ <= 40)
			{
				Task.Delay(50).Wait();
			}

			//立即销毁任务
			_TokenSource?.Cancel();
			_TokenSource = null;
			_SeekTask = null;
		}

		/// <summary>
		/// seek方法循环
		/// </summary>
		private void SeekMethod(CancellationToken token)
		{
			while(!token.IsCancellationRequested)
			{
				//数据出栈
				int position;
				if(_PositionStack.TryPop(out position))
				{
					// Negative positions are taken off the stack and dropped.
					if(position >= 0)
					{
						ExecuteSeekCommand(position);
					}
				}

				//如果当前栈内没数据，则seek任务暂停10毫秒。
				if(_PositionStack.Count <= 0)
				{
					Task.Delay(10).Wait();
				}
			}
		}

		/// <summary>
		/// 把要停止的位置放到栈中
		/// </summary>
		public void Post(int position)
		{
			// Clearing first drops seeks not yet sent, so a fast drag sends only its latest
			// position.
			_PositionStack.Clear();
			_PositionStack.Push(position);
		}

		/// <summary>
		/// 播放器跳转
		/// </summary>
		/// <param name="position"></param>
		private void ExecuteSeekCommand(int position)
		{
			//播放模型
			var preview = new PreSeekContent() { Position = position };

			//播放命令
			var commandModel = new CommandModel
			{
				IsPlayControl = true,
				IsBatchUpdate = false,
				RecodeCommand = false,
			};
			commandModel.Add(MovieCommand.SEEK, preview);

			//多线程可能造成指针越界
			using(ManualResetEventSlim handle = new ManualResetEventSlim(false))
			{
				m_ipcContainer.SendAsync(m_ePort, commandModel, (result) =>
				{
					//tcp需要设置启动完成，否则会出现长时间无响应
					handle.Set();
				});
				// The loop waits for the reply before taking the next position, so only one seek
				// is in flight at a time.
				handle.Wait();
			}
		}
	}
}
