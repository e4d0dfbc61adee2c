/*
 * Holds one event's fields as an observable model for data binding. Every setter goes through
 * SetProperty, which raises a change notification only when the value actually differs. The status
 * string is the one property with a side effect: a real change to it is turned into an integer
 * code by TranslateZALDEVIAStatus. That code is written through the code property's private
 * setter, which raises its own notification. IsVersus is read from JSON through BoolConverter
 * rather than the default bool handling.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Converters;
using System;
using System.Text.Json.Serialization;

namespace DalveTro.Models
{
    public class Event : ObservableObject
    {
        private int _eventID;
        private string _eventCode;
        private string _ageGroup;
        private int _imageCount;
        private string _teamName1;
        private string _teamName2;
        private bool _isVersus;
        private string _pg;
        private string _mainEventCode;
        private int _savePhotoCount;
        private bool _active;
        private string _zaldeviaStatus;
        private int _zaldeviaStatusCode;
        private DateTime? _imagesFirstUploadedAt;
        private bool? _seasonPass;

        public int EventID {
            get => _eventID;
            set => SetProperty(ref _eventID, value);
        }
        public string EventCode {
            get => _eventCode;
            set => SetProperty(ref _eventCode, value);
        }
        public string AgeGroup {
            get => _ageGroup;
            set => SetProperty(ref _ageGroup, value);
        }
        public int ImageCount {
            get => _imageCount;
            set => SetProperty(ref _imageCount, value);
        }
        public string TeamName1 {
            get => _teamName1;
            set => SetProperty(ref _teamName1, value);
        }
        public string TeamName2 {
            get => _teamName2;
            set => SetProperty(ref _teamName2, value);
        }
        [JsonConverter(typeof(BoolConverter))]
        public bool IsVersus {
            get => _isVersus;
            set => SetProperty(ref _isVersus, value);
        }
        public string PG {
            get => _pg;
            set => SetProperty(ref _pg, value);
        }
        public string MainEventCode {
            get => _mainEventCode;
            set => SetProperty(ref _mainEventCode, value);
        }
        public int SavePhotoCount {
            get => _savePhotoCount;
            set => SetProperty(ref _savePhotoCount, value);
        }
        public bool Active {
            get => _active;
            set => SetProperty(ref _active, value);
        }
        public string ZALDEVIAStatus
        {
            get => _zaldeviaStatus;
            set
            {
                // SetProperty returns false for an unchanged value, so assigning the same status
                // again neither recomputes nor re-notifies the code.
                if (SetProperty(ref _zaldeviaStatus, value))
                {
                    // The raw value is passed, not a trimmed one, because the translation does its
                    // own trimming and lowercasing.
                    ZALDEVIAStatusCode = TranslateZALDEVIAStatus(value);
                }
            }
        }

        /// <summary>
        /// Only ZALDEVIAStatus sets this value, so the two always agree.
        /// </summary>
        public int ZALDEVIAStatusCode
        {
            get => _zaldeviaStatusCode;
            private set => SetProperty(ref _zaldeviaStatusCode, value);
        }

        public DateTime? ImagesFirstUploadedAt {
            get => _imagesFirstUploadedAt;
            set => SetProperty(ref _imagesFirstUploadedAt, value);
        }
        /// <summary>
        /// Nullable, so an unset season-pass flag stays distinct from false.
        /// </summary>
        public bool? SeasonPass
        {
            get => _seasonPass;
            set => SetProperty(ref _seasonPass, value);
        }

        /// <summary>
        /// Case and surrounding spaces are normalised before matching, so "  Queued " becomes
        /// "queued" and yields -2. Null, blank and any unlisted text all give 0, so a code of 0
        /// cannot tell an unknown status from a missing one.
        /// </summary>
        private int TranslateZALDEVIAStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return 0;

            status = status.Trim().ToLowerInvariant();

            return status switch
            {
                "uploading" => -3,
                "queued" => -2,
                "ingesting" => -1,
                "lowres uploaded" => 1,
                "highres uploaded" => 2,
                "reingesting" => 3,
                "requeued" => 4,
                "reuploading" => 5,
                _ => 0
            };
        }
    }
}
