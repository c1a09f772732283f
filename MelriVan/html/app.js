// The page's side of the bridge: C# calls the on...() functions, save() and send(); the
// controls call the bridge.
var bridge;
var profile = null;
var current = 0;
var timeZones = [];
var menus = { 1: "Clock", 2: "Sensor", 3: "Effect", 4: "Text" };

function $(id) { return document.getElementById(id); }

function options(select, items, selected) {
    select.innerHTML = "";
    items.forEach(function (item) {
        var option = document.createElement("option");
        option.value = item[0];
        option.textContent = item[1];
        option.selected = String(item[0]) === String(selected);
        select.appendChild(option);
    });
    return select;
}

function field(parent, label, control) {
    var wrap = document.createElement("label");
    wrap.textContent = label + " ";
    wrap.appendChild(control);
    parent.appendChild(wrap);
    return control;
}

function number(value, onchange) {
    var input = document.createElement("input");
    input.type = "number";
    input.value = value;
    input.onchange = function () { onchange(+input.value); };
    return input;
}

function choice(items, value, onchange) {
    var select = options(document.createElement("select"), items, value);
    select.onchange = function () { onchange(select.value); };
    return select;
}

function modified() { bridge.setButtonState("Modified", "Send"); }
function portChanged() { bridge.portConfigChanged($("safety").checked, JSON.stringify(profile.Ports)); modified(); }
function ledChanged() { bridge.ledConfigChanged(JSON.stringify(profile.Led)); modified(); }

function save() {
    bridge.savePortData(current, $("safety").checked, JSON.stringify(profile.Ports));
    bridge.saveLedData(current, JSON.stringify(profile.Led));
    bridge.setButtonState("Save", "Send");
}

function send() {
    bridge.sendPortData($("safety").checked, JSON.stringify(profile.Ports));
    bridge.sendLedData(JSON.stringify(profile.Led));
}

function renameProfile() { bridge.setProfileName(current, $("profileName").value); }

function onProfiles(names, index) {
    current = index;
    options($("profiles"), names.map(function (name, i) { return [i, name]; }), index);
    $("profileName").value = names[index];
}

function onProfile(p) {
    profile = p;
    $("safety").checked = p.IsSafety;
    $("brightness").value = p.Led.brightness;
    $("layout").value = p.Led.layoutIndex;
    renderPorts();
    renderWidgets();
}

function renderPorts() {
    var ports = $("ports");
    ports.innerHTML = "";
    profile.Ports.forEach(function (port) {
        var box = document.createElement("fieldset");
        box.innerHTML = "<legend>Port " + (port.Index + 1) + "</legend>";
        field(box, "Mode", choice([[0, "Custom"], [1, "Silent"], [2, "Performance"]], port.Mode, function (v) { port.Mode = +v; portChanged(); }));
        field(box, "Input", choice([[0, "CPU"], [1, "GPU"]], port.Input, function (v) { port.Input = +v; portChanged(); }));
        field(box, "Light mode", number(port.phLight.Mode, function (v) { port.phLight.Mode = v; portChanged(); }));
        field(box, "Value", number(port.phLight.Value, function (v) { port.phLight.Value = v; portChanged(); }));
        field(box, "Value2", number(port.phLight.Value2, function (v) { port.phLight.Value2 = v; portChanged(); }));
        var state = document.createElement("div");
        state.id = "port" + port.Index;
        state.textContent = "Speed - PWM -";
        box.appendChild(state);
        ports.appendChild(box);
    });
}

function renderWidgets() {
    var widgets = $("widgets");
    widgets.innerHTML = "";
    profile.Led.leds.forEach(function (item, i) {
        var box = document.createElement("fieldset");
        box.innerHTML = "<legend>Widget " + (i + 1) + "</legend>";
        field(box, "Menu", choice(Object.keys(menus).map(function (k) { return [k, menus[k]]; }), item.widgetMenu, function (v) {
            item.widgetMenu = +v;
            if (item.widgetMenu === 2 && !item.alarmValue) item.alarmValue = "80";
            ledChanged();
            renderWidgets();
        }));
        field(box, "Index", number(item.index, function (v) { item.index = v; ledChanged(); }));
        if (item.widgetMenu === 4) {
            var text = document.createElement("input");
            text.maxLength = 50;
            text.value = item.text;
            text.onchange = function () { item.text = text.value; ledChanged(); };
            field(box, "Text", text);
        }
        if (item.widgetMenu === 1) {
            var zones = [[-1, "Local"]].concat(timeZones.map(function (id, z) { return [z, id]; }));
            field(box, "Time zone", choice(zones, item.timeZone, function (v) { item.timeZone = +v; ledChanged(); }));
            var hour12 = document.createElement("input");
            hour12.type = "checkbox";
            hour12.checked = item.isHour12;
            hour12.onchange = function () { item.isHour12 = hour12.checked; ledChanged(); };
            field(box, "12-hour", hour12);
        }
        var remove = document.createElement("button");
        remove.textContent = "Remove";
        remove.onclick = function () { profile.Led.leds.splice(i, 1); ledChanged(); renderWidgets(); };
        box.appendChild(remove);
        widgets.appendChild(box);
    });
}

function addWidget() {
    profile.Led.leds.push({ widgetMenu: 4, index: profile.Led.leds.length, text: "" });
    ledChanged();
    renderWidgets();
}

function onDevice(d) {
    var parts = [];
    if (d.fan) parts.push("Fan hub " + (d.fanInfo.Version || "") + (d.sn ? " SN " + d.sn : ""));
    if (d.led) parts.push("LED controller " + (d.ledInfo.Version || ""));
    $("device").textContent = parts.length ? parts.join(", ") : "No device";
}

function onPorts(ports) {
    ports.forEach(function (port) {
        var state = $("port" + port.PortNumber);
        if (state) state.textContent = "Speed " + port.Speed + " rpm PWM " + port.PWM;
    });
}

function onSensors(s) {
    $("cpu").textContent = "CPU " + s.cpu + " °C";
    var select = $("gpus");
    if (select.options.length !== s.gpus.length) {
        options(select, s.gpus.map(function (g) { return [g.Name, g.Name]; }), s.gpu);
    }
    var gpu = s.gpus.filter(function (g) { return g.Name === s.gpu; })[0];
    $("gpu").textContent = gpu ? gpu.Temperature + " °C (hot spot " + gpu.HotTemperature + " °C)" : "";
}

function onTimeZones(ids) {
    timeZones = ids;
    if (profile) renderWidgets();
}

function onSoftware(info, running) {
    $("software").textContent = info.State === "info"
        ? "Version " + info.Version + " (running " + running + ")"
        : info.State === "noDevice" ? "No update listed" : "Update server not reached";
}

function onDownload(dl) {
    $("download").textContent = dl.State === "error" ? "Download failed" : "Downloaded " + Math.floor(dl.Progress) + " %";
}

function onUpgrade(u) {
    $("upgrade").textContent = (u.device === "fan" ? "Fan hub" : "LED controller") + (u.done ? " upgraded" : " upgrading " + Math.floor(u.progress) + " %");
}

(async function () {
    await CefSharp.BindObjectAsync("bridge");
    bridge = window.bridge;
})();
