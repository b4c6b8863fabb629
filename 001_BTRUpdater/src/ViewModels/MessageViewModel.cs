/*
 * Holds a localized message and its message type for display. The string constructor wraps a key
 * in LocalizationData, and both properties raise change notifications on every set.
 */
using BTRUpdater.Localization;
using BTRUpdater.MVVM;

namespace BTRUpdater.ViewModels
{
    public class MessageViewModel : ViewModelBase
    {
        private LocalizationData message;        
        private MessageTypes messageType;

        public MessageViewModel(LocalizationData message, MessageTypes messageType = MessageTypes.Default)
        {
            Message = message;
            MessageType = messageType;            
        }

        /// <summary>
        /// Chains to the main constructor, so both paths go through the same property setters. The
        /// type defaults to MessageTypes.Default.
        /// </summary>
        public MessageViewModel(string messageKey, MessageTypes messageType = MessageTypes.Default) : 
            this(new LocalizationData(messageKey), messageType)
        {
        }

        public LocalizationData Message
        {
            get { return message; }
            set
            {
                message = value;
                NotifyPropertyChanged("Message");
            }
        }

        public MessageTypes MessageType
        {
            get { return messageType; }
            set
            {
                messageType = value;
                NotifyPropertyChanged("MessageType");
            }
        }        
    }
}
