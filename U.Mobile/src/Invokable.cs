using System;

namespace U.Mobile
{
    /// <summary>
    /// Base class that forwards calls, property access and events by member name to
    /// InvokableHelper, using this instance as the target.
    /// </summary>
    public abstract class Invokable : IInvokable
    {
        #region Constructors (1) 

        protected Invokable()
        {
        }

        #endregion Constructors 

        #region Methods (6) 

        // Public Methods (6) 

        /// <summary>
        /// 加入事件
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="handler"></param>
        public void AddHandler(string eventName, Delegate handler)
        {
            // The handler's delegate type has to match the event named here.
            InvokableHelper.AddHandler(this, eventName, handler);
        }
        /// <summary>
        /// 取属性
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="property"></param>
        /// <returns></returns>
        public T GetProperty<T>(string property)
        {
            // The result is cast to T. A mismatched type throws InvalidCastException, and a null
            // result with a value-type T throws as well.
            return (T)InvokableHelper.GetProperty(this, property);
        }
        /// <summary>
        /// 调用指定的方法
        /// <para/>
        /// 参数按顺序传递! 
        /// </summary>
        /// <param name="method">方法名</param>
        /// <param name="parameters">参数</param>
        /// <returns></returns>
        public object Invoke(string method, params object[] parameters)
        {
            // Arguments are matched by position, not by name, so their order must follow the
            // target's parameter list.
            return InvokableHelper.Invoke(this, method, parameters);
        }
        /// <summary>
        /// 调用指定的方法
        /// <para/>
        /// 参数按顺序传递!
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="method">方法名</param>
        /// <param name="parameters">参数</param>
        /// <returns></returns>
        public T Invoke<T>(string method, params object[] parameters)
        {
            // Same as Invoke, but the return value is cast to T, with the same cast rules as
            // GetProperty.
            return (T)InvokableHelper.Invoke(this, method, parameters);
        }
        /// <summary>
        /// 移除事件
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="handler"></param>
        public void RemoveHandler(string eventName, Delegate handler)
        {
            InvokableHelper.RemoveHandler(this, eventName, handler);
        }
        /// <summary>
        /// 设置属性值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="property">属性名称</param>
        /// <param name="value">值</param>
        public void SetProperty<T>(string property, T value)
        {
            // The value is passed on as an object, so a value-type T is boxed.
            InvokableHelper.SetProperty(this, property, value);
        }

        #endregion Methods 
    }
}
