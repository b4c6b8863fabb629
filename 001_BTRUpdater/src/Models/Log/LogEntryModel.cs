/*
 * Holds one log line: a timestamp, a localized text and positional parameters, combined into a
 * display Message. The message is rebuilt whenever the localization data reports a change, so
 * entries follow a language switch.
 */
using BTRUpdater.Localization;
using BTRUpdater.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BTRUpdater.Models.Log
{
    public class LogEntryModel : ModelBase
    {
        private DateTime timeStamp;
        private LocalizationData locData;
        private string message;
        private List<string> parameter = new List<string>();
        private Regex parameterRegex = new Regex(@"\[{\d+}\]");

        public LogEntryModel(DateTime timeStamp, LocalizationData localizationData, IEnumerable<string> parameter)
        {
            TimeStamp = timeStamp;
            LocData = localizationData;
            this.parameter.AddRange(parameter);
            RefreshMessage();
        }

        private void RefreshMessage()
        {
            string rawMessage = LocData.Value.ToString();

            // With no parameters, any placeholders stay in the text as written.
            if (parameter.Count != 0)
            { 
                // Placeholders have the form [{n}] with one to three digits. The substring drops
                // two leading and two trailing characters, so "[{12}]" yields 12 and is replaced
                // by parameter 12, or by an empty string when there is no such parameter.
                rawMessage = Regex.Replace(rawMessage, @"\[\{\d{1,3}\}\]", match =>
                {
                    int index = Convert.ToInt32(match.Value.Substring(2, match.Value.Length - 4));
                    if (index >= 0 && index < parameter.Count)
                    {
                        return parameter[index];
                    }
                    else
                    {
                        return "";
                    }
                });
            }

            // HH is the 24-hour clock, so 14:05:09 shows as "14:05:09".
            Message = string.Format("[{0:HH:mm:ss}] {1}", TimeStamp, rawMessage);
        }

        public DateTime TimeStamp
        {
            get { return timeStamp; }
            private set
            {
                timeStamp = value;
                NotifyPropertyChanged(nameof(TimeStamp));
            }
        }

        public LocalizationData LocData
        {
            get { return locData; }
            private set
            {
                locData = value;
                // The handler is never removed, so the entry refreshes on every change of that
                // LocalizationData object for as long as that object lives.
                locData.PropertyChanged += (s, o) =>
                {
                    RefreshMessage();
                };
                NotifyPropertyChanged(nameof(LocData));
            }
        }

        public string Message
        {
            get { return message; }
            private set
            {
                message = value;
                NotifyPropertyChanged(nameof(Message));
            }
        }

    }
}
