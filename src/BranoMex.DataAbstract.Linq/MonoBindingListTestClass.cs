/*
 * A single bool property, Change, that raises PropertyChanging before and PropertyChanged after a
 * real change of value. Both events are backed by explicit delegate fields with hand-written add
 * and remove accessors.
 */
using System;
using System.ComponentModel;

namespace BranoMex.DataAbstract.Linq
{
    class MonoBindingListTestClass : INotifyPropertyChanged, INotifyPropertyChanging
    {
        bool _Change;
        public bool Change
        {
          get { return _Change; }
          set
          {
            // Assigning the current value raises neither event.
            if (value != _Change)
            {
              // PropertyChanging fires before the field is written, so its handlers still read the
              // old value.
              raise_PropertyChanging(this, new PropertyChangingEventArgs("Change"));
              this._Change = (value);
              raise_PropertyChanged(this, new PropertyChangedEventArgs("Change"));
            }
          }
        }

        PropertyChangedEventHandler PropertyChangedEvent;
        public event PropertyChangedEventHandler PropertyChanged 
        {
          add 
          {
            // Delegate.Combine with a null field returns the added handler alone. Removing the
            // last handler sets the field back to null, which the raise methods check for.
            PropertyChangedEvent = Delegate.Combine(PropertyChangedEvent, value) as PropertyChangedEventHandler;
          }
          remove 
          {
            PropertyChangedEvent = Delegate.Remove(PropertyChangedEvent, value) as PropertyChangedEventHandler;
          }
        }

        protected void raise_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
          // The field is null when there are no subscribers, so the check avoids invoking a null
          // delegate.
          if (PropertyChangedEvent != null)
            PropertyChangedEvent(sender, e);
        }

        PropertyChangingEventHandler PropertyChangingEvent;
        public event PropertyChangingEventHandler PropertyChanging 
        {
          add 
          {
            PropertyChangingEvent = Delegate.Combine(PropertyChangingEvent, value) as PropertyChangingEventHandler;
          }
          remove 
          {
            PropertyChangingEvent = Delegate.Remove(PropertyChangingEvent, value) as PropertyChangingEventHandler;
          }
        }

        protected void raise_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
          if (PropertyChangingEvent != null)
            PropertyChangingEvent(sender, e);
        }       
    }
}
