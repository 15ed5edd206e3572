using Janus.MessageHandler;
using System;
using System.Collections.Generic;
using Janus.Utils;

namespace Janus.Poller
{
	public class PollMessageItem
	{
		public MessageItem Msg{ get; set; }
		public string Tag{ get; set; }
		public int Priority{ get; set; }
		public int Repeat{ get; set; }
		public PollMessageItem(MessageItem messageItem, string tag, int priority, int repeat)
		{
			Msg = messageItem;
			Tag = tag;
			Priority = priority;
			Repeat = repeat;
		}
		public override string ToString()
		{
			return string.Format("Tag : {0} - Repeat : {1}",Tag,Repeat);
		}
	}
	public class Poller
	{
		public static int PRIORITY_HIGH = 1;
		public static int PRIORITY_LOW = 2;
		public static int POLL_DISABLE = 1;
		public static int POLL_SINGLE = 2;
		public static int POLL_REPEAT = 3;
		public int Count {
			get{ return _pollQueue[PRIORITY_HIGH].Count + _pollQueue[PRIORITY_LOW].Count;}
		}
		int _highIndex;
		private void _init()
		{
			_pollQueue.Add(PRIORITY_HIGH, new List<PollMessageItem>());
			_pollQueue.Add(PRIORITY_LOW, new List<PollMessageItem>());
		}
		private int _standardWeighting = 10;
		private int _initialWeighting = 1;
		private Dictionary<int,List<PollMessageItem>> _pollQueue = new Dictionary<int, List<PollMessageItem>>();
		private readonly Sync _pollerLock = new Sync();
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Poller).FullName);
		public Poller()
		{
			_init();
		}
		public Poller(int standardWeighting,int initialWeighting)
		{
			_init();
			_standardWeighting = (standardWeighting == 0)?10:standardWeighting;
			_initialWeighting = (initialWeighting == 0)?1:initialWeighting;
		}
		public void Add(MessageItem messageItem, string tag,int priority,int repeat)
		{
			try
			{
				_pollerLock.Lock();
				var newPollItem = new PollMessageItem(messageItem,tag,priority,repeat);
				
				if (_pollQueue[priority].Exists((PollMessageItem m)=>{return (m.Tag == newPollItem.Tag);}))
				{
					DBG.d(string.Format("Add : Queue Contains {0} - Removing Item from Queue and adding New Item",newPollItem.Tag));
					this.Remove(newPollItem.Tag);
				}
				_pollQueue[priority].Add(newPollItem);
			}
			catch(Exception e)
			{
				DBG.e(string.Format("Poller.Add: catch threadsafe exception  ::  {0}", e.ToString()));
			}
			finally
			{
				_pollerLock.Unlock();
			}
		}
		public void Remove(string Tag)
		{
			try
			{
				_pollerLock.Lock();
				DBG.d("Clear : Removing " + Tag);
				_pollQueue[PRIORITY_HIGH].RemoveAll((PollMessageItem m)=>{return m.Tag == Tag;});
				_pollQueue[PRIORITY_LOW].RemoveAll((PollMessageItem m)=>{return m.Tag == Tag;});
			}
			catch(Exception e)
			{
				DBG.e(string.Format("Poller.Remove: catch threadsafe exception  ::  {0}", e.ToString()));
			}
			finally
			{
				_pollerLock.Unlock();
			}
		}
		private int _lowIndex;
		private PollMessageItem _getNextLowPriorityMessage()
		{
			var pollList = _pollQueue[PRIORITY_LOW];
			if(_lowIndex <= pollList.Count - 1)
			{
				var pollItem = pollList[_lowIndex];
				if (pollItem.Repeat == POLL_REPEAT)
				{
					_lowIndex = (_lowIndex <= pollList.Count - 1)?_lowIndex + 1:0;
					return pollItem;
				}
				else if (pollItem.Repeat == POLL_SINGLE)
				{
					pollList[_lowIndex].Repeat = POLL_DISABLE;
					_lowIndex = (_lowIndex <= pollList.Count - 1)?_lowIndex + 1:0;
					return pollItem;
				}
				else
				{
					_lowIndex = (_lowIndex <= pollList.Count - 1)?_lowIndex + 1:0;
					return _getNextLowPriorityMessage();
				}
			}
			return null;
		}
		private PollMessageItem _getNextHighPriorityMessage()
		{
			var pollList = _pollQueue[PRIORITY_HIGH];
			if(_highIndex <= pollList.Count - 1)
			{
				var pollItem = pollList[_highIndex];
				if (pollItem.Repeat == POLL_REPEAT)
				{
					_highIndex = (_highIndex <= pollList.Count - 1)?_highIndex + 1:0;
					return pollItem;
				}
				else if (pollItem.Repeat == POLL_SINGLE)
				{
					pollList[_highIndex].Repeat = POLL_DISABLE;
					_highIndex = (_highIndex <= pollList.Count - 1)?_highIndex + 1:0;
					return pollItem;
				}
				else
				{
					_highIndex = (_highIndex <= pollList.Count - 1)?_highIndex + 1:0;
					return _getNextHighPriorityMessage();
				}
			}
			return null;
		}
		public bool ChangeMessageRepeatMode(string Tag, int priority, int newMode)
		{
			bool ret = false;
			try
			{
				_pollerLock.Lock();
				DBG.d(string.Format("ChangeMessageRepeatMode : Tag {0} - {1}",Tag,newMode));
				var index = _pollQueue[priority].FindIndex((PollMessageItem m) => m.Tag == Tag);
				if(index != -1)
				{
					_pollQueue[priority][index].Repeat = newMode;
					DBG.d(string.Format("ChangeMessageRepeatMode : Done : Tag {0}",Tag));
					ret=true;
				}
				else
				{
					DBG.d(string.Format("ChangeMessageRepeatMode : Failed : Could not find Tag: {0}",Tag));
				}
			}
			catch(Exception e)
			{
				DBG.e(string.Format("Poller.ChangeMessageRepeatMode: catch threadsafe exception  ::  {0}", e.ToString()));
			}
			finally
			{
				_pollerLock.Unlock();
			}
			return ret;
		}
		public bool ChangeMessageRepeatMode(string Tag, int newMode)
		{
			bool highPriorityChange = this.ChangeMessageRepeatMode(Tag,PRIORITY_HIGH,newMode);
			bool lowPriorityChange = this.ChangeMessageRepeatMode(Tag,PRIORITY_LOW,newMode);
			return highPriorityChange | lowPriorityChange;
		}
		public int HighPriorityQueueCount()
		{
			return _pollQueue[PRIORITY_HIGH].Count;
		}
		public int LowPriorityQueueCount()
		{
			return _pollQueue[PRIORITY_LOW].Count;
		}
		
		private bool weightedMessageReady;
		private bool _addWeightedMessage(int weighting)
		{
			return !(_highIndex == 0) && (_highIndex % weighting == 0) && weightedMessageReady && _lowPriorityMessageWaiting();
		}
		private bool _messageInQueueToSend()
		{
			var pqH = _pollQueue[PRIORITY_HIGH].FindIndex((PollMessageItem m)=>{return (m.Repeat == POLL_SINGLE) || (m.Repeat == POLL_REPEAT);});
			if(pqH != -1)
			{
				return true;
			}
			else
			{
				var pqL = _pollQueue[PRIORITY_LOW].FindIndex((PollMessageItem m)=>{return (m.Repeat == POLL_SINGLE) || (m.Repeat == POLL_REPEAT);});
				return !(pqL == -1);
			}
		}
		private bool _highPriorityMessageWaiting()
		{
			var bret = (_highIndex <= this.HighPriorityQueueCount() - 1);
			return bret && _messageInQueueToSend();
		}
		private bool _lowPriorityMessageWaiting()
		{
			var bret = _lowIndex <= this.LowPriorityQueueCount() - 1;
			return bret && _messageInQueueToSend();
		}
		bool firstRun = true;
		private void _resetQueue()
		{
			_highIndex = 0;
			_lowIndex = 0;
			firstRun = false;
		}
		public PollMessageItem GetNextPollMessage()
		{
			try
			{
				_pollerLock.Lock();
				if(_messageInQueueToSend())
				{
					var myWeighting = (firstRun)?_initialWeighting:_standardWeighting;
					if (_highPriorityMessageWaiting() && !this._addWeightedMessage(myWeighting))
					{
						weightedMessageReady = true;
						return _getNextHighPriorityMessage() ?? this.GetNextPollMessage(); // the rest of the queue was disabled
					}
					else if(_lowPriorityMessageWaiting())
					{
						weightedMessageReady = false;
						return _getNextLowPriorityMessage() ?? this.GetNextPollMessage();
					}
					else
					{
						_resetQueue();
						return (this.HighPriorityQueueCount() == 0 && this.LowPriorityQueueCount() == 0)?null:this.GetNextPollMessage();
					}
				}
				return null;
			}
			finally
			{
				_pollerLock.Unlock();
			}
		}
		private void _printPollMsg(PollMessageItem msg)
		{
			DBG.d(string.Format("Tag : {0} - Repeat : {1}",msg.Tag,msg.Repeat));
		}
		public void Report()
		{
			DBG.d("Poll Queue Report");
			DBG.d("-----------------");
			if(this.HighPriorityQueueCount() > 0)
			{
				DBG.d("High Priority");
				var pqh = _pollQueue[PRIORITY_HIGH];
				pqh.ForEach( (PollMessageItem m) => {DBG.d(m.ToString());});
			}
			if(this.LowPriorityQueueCount() > 0)
			{
				DBG.d("Low Priority");
				var pql = _pollQueue[PRIORITY_LOW];
				pql.ForEach((PollMessageItem m) => {DBG.d(m.ToString());});
			}
		}
	}
}
