// Stand-in for the transport company's server: each answer is computed from the data file; changes stay in memory.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DrariRix.Server
{
    // The fields of a request: the posted form, else the query string.
    public class Fields
    {
        readonly IFormCollection Form;
        readonly IQueryCollection Query;

        public Fields(IFormCollection form, IQueryCollection query)
        {
            Form = form;
            Query = query;
        }

        public string this[string name] =>
            Form != null && Form.TryGetValue(name, out var value) ? value.ToString() : Query != null && Query.TryGetValue(name, out var query) ? query.ToString() : null;
    }

    public class Api
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        static readonly string[] TripTypes = { "hometoschool", "schooltohome" };

        // The attendance marks of each trip (pick, drop) and where each mark's location is kept.
        static readonly Dictionary<string, string[]> Marks = new()
        {
            ["hometoschool"] = new[] { "h_pick", "s_drop" },
            ["schooltohome"] = new[] { "s_pick", "h_drop" }
        };
        static readonly Dictionary<string, string> Locations = new()
        {
            ["h_pick"] = "home_pick_location",
            ["s_drop"] = "school_drop_location",
            ["s_pick"] = "school_pick_location",
            ["h_drop"] = "home_drop_location"
        };

        readonly JsonObject Data;
        readonly object Gate = new();
        readonly Random Random = new();

        public Api(JsonObject data)
        {
            Data = data;
        }

        public JsonObject Run(Func<Fields, JsonObject> handler, Fields fields)
        {
            lock (Gate)
            {
                return handler(fields);
            }
        }

        // Sign in and out, device, settings, support.
        public JsonObject Login(Fields f)
        {
            if (Missing(f, "phone", "uuid") is { } error)
                return error;

            var phone = Digits(f["phone"]);
            var parent = All("parents").FirstOrDefault(p => phone.Length > 0 && Text(p, "phone") == phone);
            if (parent == null)
                return Error("This phone number is not registered with any school.");

            parent["uuid"] = f["uuid"];
            var code = Random.Next(1000, 10000).ToString(Invariant);
            Console.WriteLine($"SMS to +{phone}: your code is {code}");

            return new JsonObject
            {
                ["status"] = "success",
                ["message"] = "A verification code has been sent to your phone.",
                ["parent_id"] = Text(parent, "id"),
                ["settings"] = Settings(parent),
                ["login"] = Text(parent, "relation"),
                ["code"] = code
            };
        }

        public JsonObject Logout(Fields f)
        {
            if (Missing(f, "parent_id", "uuid") is { } error)
                return error;

            var parent = Find("parents", "id", f["parent_id"]);
            if (parent == null)
                return Error("Unknown parent.");

            if (Text(parent, "uuid") == f["uuid"])
                parent.Remove("uuid");

            (parent["devices"] as JsonObject)?.Remove(f["uuid"]);
            return Success("Signed out.");
        }

        public JsonObject RegisterDevice(Fields f)
        {
            if (Missing(f, "token", "uuid", "userid", "platform") is { } error)
                return error;

            var parent = Find("parents", "id", f["userid"]);
            if (parent == null)
                return Error("Unknown parent.");

            if (parent["devices"] is not JsonObject devices)
                parent["devices"] = devices = new JsonObject();

            devices[f["uuid"]] = new JsonObject { ["token"] = f["token"], ["appversion"] = f["appversion"] ?? "", ["platform"] = f["platform"] };
            return Success("Device registered for notifications.");
        }

        public JsonObject SaveSettings(Fields f)
        {
            if (Missing(f, "parent_id", "uuid", "setting_for", "setting_value") is { } error)
                return error;

            var parent = Find("parents", "id", f["parent_id"]);
            if (parent == null)
                return Error("Unknown parent.");

            var settings = parent["settings"].AsObject();
            var name = f["setting_for"].ToLowerInvariant();
            if (!name.EndsWith("pref") || !settings.ContainsKey(name))
                return Error($"Unknown setting {f["setting_for"]}.");

            var value = f["setting_value"].ToUpperInvariant();
            if (value != "ON" && value != "OFF")
                return Error("A setting is ON or OFF.");

            settings[name] = value;
            settings["updatedon"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Invariant);
            return Success("Settings saved.");
        }

        public JsonObject Feedback(Fields f)
        {
            if (Missing(f, "parent_id", "title", "email", "type", "details") is { } error)
                return error;

            // "c" is the app's id for a visitor who has not signed in.
            if (f["parent_id"] != "c" && Find("parents", "id", f["parent_id"]) == null)
                return Error("Unknown parent.");

            if (Data["feedback"] is not JsonArray requests)
                Data["feedback"] = requests = new JsonArray();

            requests.Add(new JsonObject
            {
                ["parent_id"] = f["parent_id"], ["title"] = f["title"], ["email"] = f["email"], ["type"] = f["type"],
                ["platform"] = f["platform"] ?? "", ["details"] = f["details"], ["device_info"] = f["device_info"] ?? ""
            });
            Console.WriteLine($"Support request {requests.Count} from {f["email"]}: {f["title"]}");
            return Success("Support request received.");
        }

        // Profile and the bus day.
        public JsonObject Profile(Fields f)
        {
            if (Missing(f, "parent_id", "relation") is { } error)
                return error;

            var parent = Find("parents", "id", f["parent_id"]);
            if (parent == null)
                return Error("Unknown parent.");

            if (!string.Equals(Text(parent, "relation"), f["relation"], StringComparison.OrdinalIgnoreCase))
                return Error($"No {f["relation"]} is registered for this family.");

            var company = Data["company"];
            var answer = new JsonObject
            {
                ["company_id"] = Text(company, "id"),
                ["company_name"] = Text(company, "name"),
                ["parent_id"] = Text(parent, "id"),
                ["company_image"] = Text(company, "image")
            };
            Copy(answer, parent, "femid", "name", "phone", "email", "address", "lat", "lng");

            var children = All("children").Where(c => Text(c, "parent_id") == Text(parent, "id")).Select(Child);
            return new JsonObject
            {
                ["status"] = "success",
                ["message"] = "",
                ["login"] = Text(parent, "relation"),
                ["parent"] = answer,
                ["child"] = new JsonArray(children.ToArray<JsonNode>())
            };
        }

        JsonObject Child(JsonObject child)
        {
            var unit = Find("units", "id", Text(child, "unit_id"));
            var today = Record(child, 0);
            var types = TripTypes.Where(t => Bus(child, t) != null).ToList();
            var mode = types.FirstOrDefault(t => IsLive(TodayTrip(Bus(child, t), t))) ?? "";
            var busType = mode != "" ? mode : types.FirstOrDefault() ?? "";
            var bus = Bus(child, busType);

            var answer = new JsonObject
            {
                ["unit_id"] = Text(unit, "id"),
                ["unit_name"] = Text(unit, "name"),
                ["unit_location"] = Text(unit, "location"),
                ["school_logo"] = Text(unit, "logo"),
                ["student_id"] = Text(child, "id"),
                ["nationlity"] = Text(child, "nationality"),
                ["checkout_Allow"] = Text(child, "checkout_allow"),
                ["trip_way"] = types.Count,
                ["trip_type"] = types.Count == 1 ? types[0] : "both",
                ["morning_pick_status"] = Status(today, "h_pick"),
                ["morning_pick_time"] = Time(today, "h_pick_time"),
                ["morning_drop_status"] = Status(today, "s_drop"),
                ["morning_drop_time"] = Time(today, "s_drop_time"),
                ["afternoon_pick_status"] = Status(today, "s_pick"),
                ["afternoon_pick_time"] = Time(today, "s_pick_time"),
                ["afternoon_drop_status"] = Status(today, "h_drop"),
                ["afternoon_drop_time"] = Time(today, "h_drop_time"),
                ["number_of_vehicle"] = Text(bus, "number"),
                ["route_number"] = Route(bus, busType),
                ["attendant"] = Text(bus, "attendant"),
                ["attender_phone"] = Text(bus, "attendant_phone"),
                ["driver_name"] = Text(bus, "driver"),
                ["driver_phone"] = Text(bus, "driver_phone"),
                ["iceec"] = Or(Text(unit, "iceec"), "no"),
                ["campus_entry"] = Time(today, "campus_entry"),
                ["entry_gate"] = Text(today, "entry_gate"),
                ["campus_exit"] = Time(today, "campus_exit"),
                ["exit_gate"] = Text(today, "exit_gate"),
                ["mode"] = mode
            };
            Copy(answer, child, "school_id", "name", "religion", "transport", "class", "section", "sex", "dob", "blood_group", "pick_t", "eta", "image");
            Copy(answer, today, Locations.Values.ToArray());
            return answer;
        }

        public JsonObject FleetView(Fields f)
        {
            var child = Find("children", "id", f["student_id"]);
            var type = f["type"];
            var error = Missing(f, "student_id", "type")
                ?? (child == null ? Error("Unknown student.") : null)
                ?? (!TripTypes.Contains(type) ? Error($"Unknown trip {type}.") : null)
                ?? (Bus(child, type) == null ? Error("This student is not registered for this trip.") : null);
            if (error != null)
            {
                error["student_status"] = "error";
                error["fleet_info"] = new JsonArray();
                return error;
            }

            var bus = Bus(child, type);
            var trip = TodayTrip(bus, type);
            var today = Record(child, 0);
            var drop = Status(today, Marks[type][1]);
            var positions = new JsonArray();

            void Add(JsonNode point, DateTime time) => positions.Add(new JsonObject
            {
                ["longitude"] = Text(point, "lng"),
                ["latitude"] = Text(point, "lat"),
                ["time"] = time.ToString("yyyy-MM-dd HH:mm:ss", Invariant),
                ["route_name"] = Route(bus, type)
            });

            var now = DateTime.Now;
            if (trip != null && now >= At(0, Text(trip, "from")))
            {
                // The positions the bus reported, newest first; the data file's track comes before the first of them.
                var reports = trip["reports"] as JsonArray ?? new JsonArray();
                foreach (var report in reports.Reverse())
                    Add(report, DateTime.Parse(Text(report, "time"), Invariant));

                var end = reports.Count > 0 ? DateTime.Parse(Text(reports[0], "time"), Invariant) : now < At(0, Text(trip, "to")) ? now : At(0, Text(trip, "to"));
                foreach (var point in trip["track"].AsArray().OrderBy(p => p["min"].GetValue<int>()))
                    Add(point, end.AddMinutes(-point["min"].GetValue<int>()));
            }

            return new JsonObject
            {
                ["status"] = "success",
                ["message"] = "",
                ["student_status"] = drop != "0" ? drop : Status(today, Marks[type][0]),
                ["fleet_info"] = positions
            };
        }

        public JsonObject StudentAttendance(Fields f)
        {
            if (Missing(f, "student_id") is { } error)
                return error;

            if (Find("children", "id", f["student_id"]) == null)
                return Error("Unknown student.");

            var records = All("attendance")
                .Where(a => Text(a, "student_id") == f["student_id"] && Day(a) <= 0 && Day(a) > -30)
                .OrderByDescending(Day)
                .ToList();

            int Count(string mark, string status) => records.Count(r => Status(r, mark) == status);

            var history = new JsonArray();
            foreach (var record in records)
            {
                var item = new JsonObject { ["date"] = Date(Day(record)) };
                foreach (var (mark, location) in Locations)
                {
                    item[mark + "_time"] = Time(record, mark + "_time");
                    item[mark + "_status"] = Status(record, mark);
                    item[location] = Text(record, location);
                }
                history.Add(item);
            }

            return new JsonObject
            {
                ["status"] = "success",
                ["message"] = "",
                ["total_attendance"] = new JsonObject
                {
                    ["h_pick"] = Count("h_pick", "1"),
                    ["h_not_pick"] = Count("h_pick", "3"),
                    ["s_pick"] = Count("s_pick", "1"),
                    ["s_not_pick"] = Count("s_pick", "3")
                },
                ["attendance_history"] = history
            };
        }

        public JsonObject TransportInfo(Fields f)
        {
            if (Missing(f, "student_id") is { } error)
                return error;

            var child = Find("children", "id", f["student_id"]);
            if (child == null)
                return Error("Unknown student.");

            var morning = Bus(child, "hometoschool");
            var after = Bus(child, "schooltohome");
            return new JsonObject
            {
                ["status"] = "success",
                ["message"] = "",
                ["transport_info"] = new JsonObject
                {
                    ["student_id"] = Text(child, "id"),
                    ["student_name"] = Text(child, "name"),
                    ["morning_vehicle_number"] = Text(morning, "number"),
                    ["after_vehicle_number"] = Text(after, "number"),
                    ["morning_attender_name"] = Text(morning, "attendant"),
                    ["after_attender_name"] = Text(after, "attendant"),
                    ["morning_attender_number"] = Text(morning, "attendant_phone"),
                    ["after_attender_number"] = Text(after, "attendant_phone"),
                    ["morning_driver_number"] = Text(morning, "driver_phone"),
                    ["after_driver_number"] = Text(after, "driver_phone"),
                    ["morning_driver_name"] = Text(morning, "driver"),
                    ["after_driver_name"] = Text(after, "driver"),
                    ["morning_route"] = Route(morning, "hometoschool"),
                    ["drop_route"] = Route(after, "schooltohome")
                }
            };
        }

        public JsonObject ParentLocation(Fields f)
        {
            if (Missing(f, "parent_id", "company_id", "unit_id", "q") is { } error)
                return error;

            var parent = Find("parents", "id", f["parent_id"]);
            if (parent == null)
                return Error("Unknown parent.");

            if (f["company_id"] != Text(Data["company"], "id") || Find("units", "id", f["unit_id"]) == null)
                return Error("Unknown company or school.");

            if (f["q"] == "i")
            {
                if (Missing(f, "alert_time", "fence", "latitude", "longitude") is { } missing)
                    return missing;

                if (!double.TryParse(f["latitude"], NumberStyles.Float, Invariant, out _) || !double.TryParse(f["longitude"], NumberStyles.Float, Invariant, out _))
                    return Error("Invalid location.");

                parent["location"] = new JsonObject
                {
                    ["location"] = $"{f["latitude"]},{f["longitude"]}",
                    ["time"] = f["alert_time"],
                    ["distance"] = f["fence"],
                    ["status"] = "pending",
                    ["updated_day"] = 0
                };
            }
            else if (f["q"] != "r")
            {
                return Error($"Unknown request {f["q"]}.");
            }

            var point = parent["location"];
            return new JsonObject
            {
                ["status"] = "success",
                ["message"] = "",
                ["data"] = new JsonObject
                {
                    ["location"] = Text(point, "location"),
                    ["time"] = Or(Text(point, "time"), "0"),
                    ["distance"] = Or(Text(point, "distance"), "0"),
                    ["status"] = Text(point, "status"),
                    ["approved_date"] = point?["approved_day"] == null ? "" : Date(point["approved_day"].GetValue<int>()),
                    ["last_updated_time"] = point?["updated_day"] == null ? "" : Date(point["updated_day"].GetValue<int>())
                }
            };
        }

        // School, notifications, company.
        public JsonObject Noticeboard(Fields f)
        {
            if (Missing(f, "unit_id") is { } error)
                return error;

            if (Find("units", "id", f["unit_id"]) == null)
                return Error("Unknown school.");

            var notices = All("notices").Where(n => Text(n, "unit_id") == f["unit_id"]).OrderBy(Day).Select(n => new JsonObject
            {
                ["notice_title"] = Text(n, "notice_title"),
                ["notice"] = Text(n, "notice"),
                ["notice_type"] = Text(n, "notice_type"),
                ["date"] = Date(Day(n)),
                ["end_date"] = Date(n["end_day"]?.GetValue<int>() ?? Day(n))
            });
            return new JsonObject { ["status"] = "success", ["message"] = "", ["notice"] = new JsonArray(notices.ToArray<JsonNode>()) };
        }

        public JsonObject NotificationHistory(Fields f)
        {
            if (Missing(f, "parent_id") is { } error)
                return error;

            if (Find("parents", "id", f["parent_id"]) == null)
                return Error("Unknown parent.");

            var notifications = All("notifications").Where(n => Text(n, "parent_id") == f["parent_id"]).OrderByDescending(Day).Select(n =>
            {
                var item = new JsonObject { ["date"] = Date(Day(n)) };
                Copy(item, n, "student_id", "type", "status", "notification");
                return item;
            });
            return new JsonObject { ["status"] = "success", ["message"] = "", ["notifications"] = new JsonArray(notifications.ToArray<JsonNode>()) };
        }

        public JsonObject AboutUs(Fields f)
        {
            if (Company(f) is not { } company)
                return Missing(f, "company_id") ?? Error("Unknown company.");

            var info = new JsonObject();
            Copy(info, company, "phone", "email", "website", "lat", "lang", "address");
            return new JsonObject
            {
                ["status"] = "success",
                ["message"] = "",
                ["company_info"] = info,
                ["social_media"] = company["social_media"]?.DeepClone() ?? new JsonArray(),
                ["about"] = company["about"]?.DeepClone() ?? new JsonArray(),
                ["gallery"] = company["gallery"]?.DeepClone() ?? new JsonArray()
            };
        }

        public JsonObject TermsPolicy(Fields f)
        {
            if (Company(f) is not { } company)
                return Missing(f, "company_id") ?? Error("Unknown company.");

            return new JsonObject { ["status"] = "success", ["message"] = "", ["data"] = company["privacy"]?.DeepClone() ?? new JsonArray() };
        }

        public JsonObject Faq(Fields f)
        {
            return new JsonObject { ["status"] = "success", ["message"] = "", ["app_faq"] = Data["faqs"]?.DeepClone() ?? new JsonArray() };
        }

        // Profile updates.
        public JsonObject ParentProfileUpdate(Fields f)
        {
            if (Missing(f, "parent_id", "name", "phone", "email", "address", "lat", "lng", "relation") is { } error)
                return error;

            var parent = Find("parents", "id", f["parent_id"]);
            if (parent == null)
                return Error("Unknown parent.");

            if (!string.Equals(Text(parent, "relation"), f["relation"], StringComparison.OrdinalIgnoreCase))
                return Error($"No {f["relation"]} is registered for this family.");

            var phone = f["phone"].Trim().TrimStart('+');
            if (phone.Length < 8 || Digits(phone) != phone)
                return Error("Invalid phone number.");

            if (All("parents").Any(p => p != parent && Text(p, "phone") == phone))
                return Error("This phone number belongs to another parent.");

            if (!f["email"].Contains('@'))
                return Error("Invalid email address.");

            if (!double.TryParse(f["lat"], NumberStyles.Float, Invariant, out _) || !double.TryParse(f["lng"], NumberStyles.Float, Invariant, out _))
                return Error("Invalid pick-up point.");

            parent["name"] = f["name"].Trim();
            parent["phone"] = phone;
            parent["email"] = f["email"].Trim();
            parent["address"] = f["address"].Trim();
            parent["lat"] = f["lat"];
            parent["lng"] = f["lng"];
            return Success("Profile updated.");
        }

        public JsonObject StudentProfileUpdate(Fields f)
        {
            var fields = new[] { "religion", "nationality", "sex", "dob", "blood_group" };
            if ((Missing(f, "student_id", "name") ?? Missing(fields.Where(n => f[n] == null))) is { } error)
                return error;

            var child = Find("children", "id", f["student_id"]);
            if (child == null)
                return Error("Unknown student.");

            if (f["dob"] != "" && !DateTime.TryParseExact(f["dob"], "yyyy-MM-dd", Invariant, DateTimeStyles.None, out _))
                return Error("Date of birth is yyyy-MM-dd.");

            child["name"] = f["name"].Trim();
            foreach (var name in fields)
                child[name] = f[name];

            return Success("Student profile updated.");
        }

        // The bus's device: the attendant marks a child picked (1), dropped (2) or not picked (3) on a trip today, where the bus is.
        public JsonObject MarkAttendance(Fields f)
        {
            if (Missing(f, "student_id", "mark", "status") is { } error)
                return error;

            var child = Find("children", "id", f["student_id"]);
            if (child == null)
                return Error("Unknown student.");

            if (!Locations.ContainsKey(f["mark"]))
                return Error($"Unknown mark {f["mark"]}.");

            if (Data["attendance"] is not JsonArray records)
                Data["attendance"] = records = new JsonArray();

            if (Record(child, 0) is not { } today)
                records.Add(today = new JsonObject { ["student_id"] = Text(child, "id"), ["day"] = 0 });

            today[f["mark"] + "_status"] = f["status"];
            today[f["mark"] + "_time"] = DateTime.Now.ToString("HH:mm:ss", Invariant);
            today[Locations[f["mark"]]] = f["location"] ?? "";
            return Success("Attendance marked.");
        }

        // The bus's side: its GPS unit reports where it is now, on its trip of today that is on now.
        public JsonObject BusLocation(Fields f)
        {
            if (Missing(f, "bus_id", "latitude", "longitude") is { } error)
                return error;

            var bus = Find("buses", "id", f["bus_id"]);
            if (bus == null)
                return Error("Unknown bus.");

            var trip = TripTypes.Select(type => TodayTrip(bus, type)).FirstOrDefault(IsLive);
            if (trip == null)
                return Error("This bus is not on a trip now.");

            if (trip["reports"] is not JsonArray reports)
                trip["reports"] = reports = new JsonArray();

            reports.Add(new JsonObject { ["lat"] = f["latitude"], ["lng"] = f["longitude"], ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Invariant) });
            return Success("Location received.");
        }

        // Helpers.
        static JsonObject Error(string message) => new() { ["status"] = "error", ["message"] = message };

        static JsonObject Success(string message) => new() { ["status"] = "success", ["message"] = message };

        static JsonObject Missing(Fields f, params string[] names) => Missing(names.Where(n => string.IsNullOrWhiteSpace(f[n])));

        static JsonObject Missing(IEnumerable<string> names)
        {
            var missing = names.ToList();
            return missing.Count == 0 ? null : Error("Missing field: " + string.Join(", ", missing));
        }

        IEnumerable<JsonObject> All(string list) => Data[list] is JsonArray array ? array.OfType<JsonObject>() : Enumerable.Empty<JsonObject>();

        JsonObject Find(string list, string key, string value) => value == null ? null : All(list).FirstOrDefault(o => Text(o, key) == value);

        JsonObject Company(Fields f) => f["company_id"] == Text(Data["company"], "id") ? Data["company"].AsObject() : null;

        JsonObject Bus(JsonObject child, string type) => Find("buses", "id", Text(child?["buses"], type));

        JsonObject TodayTrip(JsonObject bus, string type) =>
            bus == null ? null : All("trips").FirstOrDefault(t => Text(t, "bus") == Text(bus, "id") && Text(t, "type") == type && Day(t) == 0);

        // A trip is live while the time of day is inside its window.
        static bool IsLive(JsonObject trip)
        {
            var now = DateTime.Now.ToString("HH:mm", Invariant);
            return trip != null && string.CompareOrdinal(Text(trip, "from"), now) <= 0 && string.CompareOrdinal(now, Text(trip, "to")) <= 0;
        }

        JsonObject Record(JsonObject child, int day) =>
            All("attendance").FirstOrDefault(a => Text(a, "student_id") == Text(child, "id") && Day(a) == day);

        static string Route(JsonObject bus, string type) => Text(bus?["routes"], type);

        static string Status(JsonNode record, string mark) => Or(Text(record, mark + "_status"), "0");

        static string Time(JsonNode record, string key) => Or(Text(record, key), "00:00:00");

        static string Text(JsonNode node, string key)
        {
            if (node is not JsonObject o || o[key] is not JsonValue value)
                return "";

            return value.TryGetValue<string>(out var text) ? text : value.ToJsonString();
        }

        static string Or(string text, string other) => string.IsNullOrEmpty(text) ? other : text;

        static string Digits(string text) => new string((text ?? "").Where(char.IsAsciiDigit).ToArray());

        static int Day(JsonObject o) => o["day"]?.GetValue<int>() ?? 0;

        static string Date(int day) => DateTime.Today.AddDays(day).ToString("yyyy-MM-dd", Invariant);

        static DateTime At(int day, string time) => DateTime.Today.AddDays(day).Add(TimeSpan.Parse(time, Invariant));

        static void Copy(JsonObject to, JsonNode from, params string[] keys)
        {
            foreach (var key in keys)
                to[key] = Text(from, key);
        }

        JsonObject Settings(JsonObject parent)
        {
            var settings = parent["settings"]?.DeepClone().AsObject() ?? new JsonObject();
            settings["uuid"] = Text(parent, "uuid");
            settings["parent_id"] = Text(parent, "id");
            settings["updatedon"] = Or(Text(settings, "updatedon"), Text(settings, "addedon"));
            return settings;
        }
    }
}
