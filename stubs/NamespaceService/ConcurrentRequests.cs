// Namespace service stand-in: lets the service answer requests side by side under Mono. Mono's HTTP channel listener
// hands its ChannelDispatcher one reply channel at a time, and that channel takes the next request only after it has
// answered the last one, so every request to n.svc waited for the one before it: a device's long poll (xanoderequest)
// held up the devicecmd that it should answer, and sysscan's own nodeperf check waited for sysscan. This behavior puts
// a binding element before the HTTP transport whose listener shares the transport's one reply channel among as many
// channels as the dispatcher takes; each takes a request in turn and answers it on its own thread. Mono takes no
// service behavior from attributes but ServiceBehaviorAttribute, so n.svc's factory adds it to the host's description.
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.Threading;

namespace NamespaceService
{
    public class NSServiceHostFactory : ServiceHostFactory
    {
        // Mono's .svc handler calls this form (its own base answers NotImplementedException); n.svc names NSService.
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return new ConcurrentServiceHost(typeof(NSService), baseAddresses);
        }
    }

    class ConcurrentServiceHost : ServiceHost
    {
        public ConcurrentServiceHost(Type serviceType, Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }

        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration();
            Description.Behaviors.Add(new ConcurrentRequestsBehavior());
        }
    }

    class ConcurrentRequestsBehavior : IServiceBehavior
    {
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Runs before the channel listeners are built.
            foreach (ServiceEndpoint se in serviceDescription.Endpoints)
            {
                BindingElementCollection elements = se.Binding.CreateBindingElements();
                if (elements.Find<ConcurrentRequestsBindingElement>() != null || !(elements[elements.Count - 1] is HttpTransportBindingElement))
                    continue;
                elements.Insert(elements.Count - 1, new ConcurrentRequestsBindingElement());
                CustomBinding binding = new CustomBinding(elements);
                binding.Name = se.Binding.Name;
                binding.Namespace = se.Binding.Namespace;
                se.Binding = binding;
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    class ConcurrentRequestsBindingElement : BindingElement
    {
        public override BindingElement Clone()
        {
            return new ConcurrentRequestsBindingElement();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IReplyChannel) && context.CanBuildInnerChannelListener<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            if (typeof(TChannel) != typeof(IReplyChannel))
                throw new NotSupportedException(typeof(TChannel).Name);
            return (IChannelListener<TChannel>)(object)new SharedReplyListener(context.BuildInnerChannelListener<IReplyChannel>());
        }
    }

    /// <summary>
    /// Accepts the transport's reply channel once and hands out channels that share it.
    /// </summary>
    class SharedReplyListener : ChannelListenerBase<IReplyChannel>
    {
        readonly IChannelListener<IReplyChannel> m_Inner;
        IReplyChannel m_Channel;

        public SharedReplyListener(IChannelListener<IReplyChannel> inner)
        {
            m_Inner = inner;
        }

        public override Uri Uri
        {
            get { return m_Inner.Uri; }
        }

        public override T GetProperty<T>()
        {
            return base.GetProperty<T>() ?? m_Inner.GetProperty<T>();
        }

        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            lock (ThisLock)
            {
                if (m_Channel == null)
                {
                    IReplyChannel ch = m_Inner.AcceptChannel(timeout);
                    if (ch == null)
                        return null;
                    ch.Open();
                    m_Channel = ch;
                }
                return new SharedReplyChannel(this, m_Channel);
            }
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return new WorkResult<IReplyChannel>(() => OnAcceptChannel(timeout), callback, state);
        }

        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return ((WorkResult<IReplyChannel>)result).End();
        }

        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            return true;
        }

        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return new WorkResult<bool>(() => true, callback, state);
        }

        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            return ((WorkResult<bool>)result).End();
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            m_Inner.Open(timeout);
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return new WorkResult<bool>(() => { OnOpen(timeout); return true; }, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            ((WorkResult<bool>)result).End();
        }

        protected override void OnClose(TimeSpan timeout)
        {
            if (m_Channel != null)
                m_Channel.Close(timeout);
            m_Inner.Close(timeout);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return new WorkResult<bool>(() => { OnClose(timeout); return true; }, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            ((WorkResult<bool>)result).End();
        }

        protected override void OnAbort()
        {
            if (m_Channel != null)
                m_Channel.Abort();
            m_Inner.Abort();
        }
    }

    /// <summary>
    /// One of the dispatcher's channels: takes the shared channel's next request (one taker at a time); answering it
    /// is left to its request context, so the next taker need not wait for the answer. Closing it leaves the shared
    /// channel open.
    /// </summary>
    class SharedReplyChannel : ChannelBase, IReplyChannel
    {
        readonly IReplyChannel m_Inner;

        public SharedReplyChannel(ChannelManagerBase manager, IReplyChannel inner)
            : base(manager)
        {
            m_Inner = inner;
        }

        public EndpointAddress LocalAddress
        {
            get { return m_Inner.LocalAddress; }
        }

        public override T GetProperty<T>()
        {
            return base.GetProperty<T>() ?? m_Inner.GetProperty<T>();
        }

        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            lock (m_Inner)
                return m_Inner.TryReceiveRequest(timeout, out context) && context != null;
        }

        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            RequestContext context;
            if (!TryReceiveRequest(timeout, out context))
                throw new TimeoutException();
            return context;
        }

        public RequestContext ReceiveRequest()
        {
            return ReceiveRequest(DefaultReceiveTimeout);
        }

        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return new WorkResult<RequestContext>(() =>
            {
                RequestContext context;
                return TryReceiveRequest(timeout, out context) ? context : null;
            }, callback, state);
        }

        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            context = ((WorkResult<RequestContext>)result).End();
            return context != null;
        }

        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return BeginTryReceiveRequest(timeout, callback, state);
        }

        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
        {
            return BeginTryReceiveRequest(DefaultReceiveTimeout, callback, state);
        }

        public RequestContext EndReceiveRequest(IAsyncResult result)
        {
            RequestContext context;
            if (!EndTryReceiveRequest(result, out context))
                throw new TimeoutException();
            return context;
        }

        public bool WaitForRequest(TimeSpan timeout)
        {
            return m_Inner.WaitForRequest(timeout);
        }

        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return m_Inner.BeginWaitForRequest(timeout, callback, state);
        }

        public bool EndWaitForRequest(IAsyncResult result)
        {
            return m_Inner.EndWaitForRequest(result);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return new WorkResult<bool>(() => true, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            ((WorkResult<bool>)result).End();
        }

        protected override void OnClose(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return new WorkResult<bool>(() => true, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            ((WorkResult<bool>)result).End();
        }

        protected override void OnAbort()
        {
        }
    }

    /// <summary>
    /// A step run on the thread pool: completes when the step returns, then calls the callback; End gives the step's
    /// value or throws its exception.
    /// </summary>
    class WorkResult<T> : IAsyncResult
    {
        readonly ManualResetEvent m_Done = new ManualResetEvent(false);
        readonly object m_State;
        T m_Value;
        Exception m_Error;

        public WorkResult(Func<T> work, AsyncCallback callback, object state)
        {
            m_State = state;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    m_Value = work();
                }
                catch (Exception e)
                {
                    m_Error = e;
                }
                m_Done.Set();
                if (callback != null)
                    callback(this);
            });
        }

        public T End()
        {
            m_Done.WaitOne();
            if (m_Error != null)
                throw m_Error;
            return m_Value;
        }

        public object AsyncState
        {
            get { return m_State; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_Done; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return m_Done.WaitOne(0); }
        }
    }
}
