/*
 * The download engine behind aown.exe. aown_dispatch takes the window's JSON commands and answers with
 * the task list; aown_cli is the console mode. Each download runs on a thread of its own, which asks the
 * server for the size and range support, then fetches up to 4 ranges on as many connections into a
 * partial file beside the target and renames it on completion. What each range received is the resume
 * data, saved with the list.
 */
#include <curl/curl.h>
#include <nlohmann/json.hpp>
#include <algorithm>
#include <atomic>
#include <chrono>
#include <cstdio>
#include <cstdlib>
#include <filesystem>
#include <fstream>
#include <memory>
#include <mutex>
#include <stdexcept>
#include <string>
#include <thread>
#include <vector>
#ifdef _WIN32
#include <windows.h>
#include <shellapi.h>
#define EXPORT extern "C" __declspec(dllexport)
#else
#define EXPORT extern "C" __attribute__((visibility("default")))
#endif

using json = nlohmann::json;
namespace fs = std::filesystem;

/// Bytes first to last of the file, last -1 when it runs to the end; done is what arrived so far.
struct Range { long long first, last, done; };

struct Job {
    std::string url, path, phase = "queued", error;
    long long total = 0;
    int connections = 0;
    std::vector<Range> ranges;
    /// Guards everything above while the job's threads run.
    std::mutex lock;
    std::atomic<bool> stop{false}, running{false};
    std::thread worker;
    ~Job() { stop = true; if (worker.joinable()) worker.join(); }
    long long Received() { long long sum = 0; for (Range& range : ranges) sum += range.done; return sum; }
    fs::path Partial() { return fs::u8path(path + ".part"); }
};

static std::vector<std::unique_ptr<Job>> jobs;
static size_t selected = 0;
/// The last reply, valid until the next call.
static std::string reply;
/// Running downloads at most; one more start answers "Busy".
static const int limit = 3;

static int Abort(void* job, curl_off_t, curl_off_t, curl_off_t, curl_off_t) { return ((Job*)job)->stop ? 1 : 0; }

static CURL* Open(Job& job) {
    static std::once_flag once;
    std::call_once(once, [] { curl_global_init(CURL_GLOBAL_DEFAULT); });
    CURL* curl = curl_easy_init();
    curl_easy_setopt(curl, CURLOPT_URL, job.url.c_str());
    curl_easy_setopt(curl, CURLOPT_FOLLOWLOCATION, 1L);
    curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
    curl_easy_setopt(curl, CURLOPT_NOSIGNAL, 1L);
    curl_easy_setopt(curl, CURLOPT_NOPROGRESS, 0L);
    curl_easy_setopt(curl, CURLOPT_XFERINFOFUNCTION, Abort);
    curl_easy_setopt(curl, CURLOPT_XFERINFODATA, &job);
    return curl;
}

/// Runs the transfer and returns why it failed, or "" when it succeeded or was stopped.
static std::string Perform(Job& job, CURL* curl) {
    char error[CURL_ERROR_SIZE] = "";
    curl_easy_setopt(curl, CURLOPT_ERRORBUFFER, error);
    CURLcode code = curl_easy_perform(curl);
    return code == CURLE_OK || job.stop ? "" : *error ? error : curl_easy_strerror(code);
}

static size_t Header(char* data, size_t size, size_t count, void* ranged) {
    std::string line(data, size * count);
    std::transform(line.begin(), line.end(), line.begin(), ::tolower);
    if (line.rfind("accept-ranges:", 0) == 0 && line.find("bytes") != std::string::npos) *(bool*)ranged = true;
    return size * count;
}

struct Part { Job* job; Range* range; CURL* curl; bool ranged; std::fstream out; std::string error; };

static size_t Write(char* data, size_t size, size_t count, void* target) {
    Part& part = *(Part*)target;
    long status = 0;
    curl_easy_getinfo(part.curl, CURLINFO_RESPONSE_CODE, &status);
    // A server that answers a range request with the whole file would write it at the wrong offset.
    if (part.ranged && status != 206) { part.error = "The server did not send the requested range"; return 0; }
    part.out.write(data, size * count);
    if (!part.out) { part.error = "Could not write " + part.job->Partial().u8string(); return 0; }
    std::lock_guard<std::mutex> hold(part.job->lock);
    part.range->done += size * count;
    return size * count;
}

/// Fetches the rest of one range on its own connection; the first failure of a job is kept in failure.
static void Fetch(Job* job, Range* range, std::string* failure) {
    Part part{job, range, Open(*job), range->first + range->done > 0 || range->last >= 0};
    std::string bytes = std::to_string(range->first + range->done) + "-" + (range->last < 0 ? "" : std::to_string(range->last));
    if (part.ranged) curl_easy_setopt(part.curl, CURLOPT_RANGE, bytes.c_str());
    curl_easy_setopt(part.curl, CURLOPT_WRITEFUNCTION, Write);
    curl_easy_setopt(part.curl, CURLOPT_WRITEDATA, &part);
    part.out.open(job->Partial(), std::ios::in | std::ios::out | std::ios::binary);
    part.out.seekp(range->first + range->done);
    { std::lock_guard<std::mutex> hold(job->lock); job->connections++; }
    std::string error = part.out ? Perform(*job, part.curl) : "Could not open " + job->Partial().u8string();
    curl_easy_cleanup(part.curl);
    std::lock_guard<std::mutex> hold(job->lock);
    job->connections--;
    if (!part.error.empty()) error = part.error;
    if (failure->empty() && !job->stop) *failure = error;
}

/// The job's own thread: probe, fetch the unfinished ranges, then rename and mark the job, unless it was stopped.
static void Run(Job* job) {
    bool ranged = false;
    CURL* probe = Open(*job);
    curl_easy_setopt(probe, CURLOPT_NOBODY, 1L);
    curl_easy_setopt(probe, CURLOPT_HEADERFUNCTION, Header);
    curl_easy_setopt(probe, CURLOPT_HEADERDATA, &ranged);
    std::string failure = Perform(*job, probe);
    curl_off_t size = -1;
    curl_easy_getinfo(probe, CURLINFO_CONTENT_LENGTH_DOWNLOAD_T, &size);
    curl_easy_cleanup(probe);
    if (failure.empty() && !job->stop) {
        std::unique_lock<std::mutex> hold(job->lock);
        long long total = size > 0 ? size : 0;
        // The kept ranges go on only where the server still serves ranges of a file of the same size.
        if (job->ranges.empty() || !ranged || total != job->total || !fs::exists(job->Partial())) {
            int count = ranged && total > 0 ? (int)std::min<long long>(4, total) : 1;
            job->total = total;
            job->ranges.clear();
            for (int i = 0; i < count; i++) job->ranges.push_back({total * i / count, count > 1 ? total * (i + 1) / count - 1 : -1, 0});
            std::ofstream(job->Partial(), std::ios::binary | std::ios::trunc);
        }
        hold.unlock();
        std::vector<std::thread> threads;
        for (Range& range : job->ranges)
            if (range.last < 0 || range.done <= range.last - range.first) threads.emplace_back(Fetch, job, &range, &failure);
        for (std::thread& thread : threads) thread.join();
    }
    std::lock_guard<std::mutex> hold(job->lock);
    if (!job->stop) {
        if (failure.empty() && job->total > 0 && job->Received() != job->total) failure = "The download ended early";
        std::error_code error;
        if (failure.empty()) fs::rename(job->Partial(), fs::u8path(job->path), error);
        if (error) failure = error.message();
        if (!job->total) job->total = job->Received();
        job->error = failure;
        job->phase = failure.empty() ? "complete" : "failed";
    }
    job->running = false;
}

static int Running() {
    int count = 0;
    for (auto& job : jobs) { std::lock_guard<std::mutex> hold(job->lock); count += job->phase == "downloading"; }
    return count;
}

static void Start(Job& job) {
    if (Running() >= limit) throw std::runtime_error("Busy");
    if (job.worker.joinable()) job.worker.join();
    job.stop = false; job.running = true; job.phase = "downloading"; job.error.clear();
    job.worker = std::thread(Run, &job);
}

/// Checks the link and makes the path absolute; an existing folder gets the name from the link's last segment.
static std::string Target(const std::string& url, const std::string& path) {
    std::string scheme = url.substr(0, url.find("://") + 3);
    std::transform(scheme.begin(), scheme.end(), scheme.begin(), ::tolower);
    if (scheme != "http://" && scheme != "https://") throw std::runtime_error("The link must be http or https: " + url);
    fs::path target = fs::absolute(fs::u8path(path));
    if (fs::is_directory(target)) {
        std::string address = url.substr(0, url.find_first_of("?#"));
        size_t slash = address.find('/', scheme.size());
        std::string name = slash == std::string::npos ? "" : address.substr(address.rfind('/') + 1);
        target /= fs::u8path(name.empty() ? "download" : name);
    }
    return target.u8string();
}

static fs::path StateFile() {
    const char* file = getenv("AOWN_STATE");
    if (!file) throw std::runtime_error("AOWN_STATE is not set");
    return fs::u8path(file);
}

static json State() {
    json list = json::array();
    for (auto& job : jobs) {
        std::lock_guard<std::mutex> hold(job->lock);
        list.push_back({{"url", job->url}, {"path", job->path}, {"total", job->total}, {"received", job->Received()},
            {"phase", job->phase}, {"connections", job->connections}});
    }
    return {{"jobs", list}, {"selected", selected}};
}

static void Load() {
    jobs.clear(); selected = 0;
    if (!fs::exists(StateFile())) return;
    std::ifstream in(StateFile());
    json saved = json::parse(in);
    for (json& item : saved.at("jobs")) {
        jobs.push_back(std::make_unique<Job>());
        Job& job = *jobs.back();
        job.url = item.at("url"); job.path = item.at("path"); job.total = item.at("total"); job.phase = item.at("phase");
        for (json& range : item.value("ranges", json::array())) job.ranges.push_back({range[0], range[1], range[2]});
    }
    selected = std::min<size_t>(saved.value("selected", 0), jobs.empty() ? 0 : jobs.size() - 1);
}

static bool Save() {
    json state = State();
    for (size_t i = 0; i < jobs.size(); i++) {
        state["jobs"][i]["ranges"] = json::array();
        for (Range& range : jobs[i]->ranges) state["jobs"][i]["ranges"].push_back({range.first, range.last, range.done});
    }
    std::ofstream out(StateFile());
    out << state.dump();
    out.close();
    return !out.fail();
}

static json Dispatch(const json& in) {
    std::string op = in.at("op");
    if (op == "close") {
        bool waiting = false;
        for (auto& job : jobs) {
            std::lock_guard<std::mutex> hold(job->lock);
            if (job->phase == "downloading") job->phase = "paused";
            job->stop = true;
            waiting = waiting || job->running;
        }
        if (waiting) return {{"waiting", true}};
        if (Save()) return {{"closed", true}};
        throw std::runtime_error("Could not write " + StateFile().u8string());
    }
    if (op == "init") Load();
    else if (op == "add") {
        auto job = std::make_unique<Job>();
        job->url = in.at("url");
        job->path = Target(job->url, in.at("path"));
        if (in.value("start", false)) Start(*job);
        jobs.push_back(std::move(job));
        selected = jobs.size() - 1;
    } else if (op != "tick") {
        size_t index = in.at("index");
        if (index >= jobs.size()) throw std::runtime_error("No such task: " + std::to_string(index));
        Job& job = *jobs[index];
        std::unique_lock<std::mutex> hold(job.lock);
        if (op == "select") selected = index;
        else if (op == "pause") {
            if (job.phase != "downloading") throw std::runtime_error("The task is not downloading");
            job.stop = true; job.phase = "paused";
        } else if (op == "resume") {
            if (job.phase != "queued" && job.phase != "paused" && job.phase != "failed") throw std::runtime_error("The task cannot be resumed");
            hold.unlock();
            Start(job);
        } else if (op == "cancel") {
            if (job.phase == "complete") throw std::runtime_error("The task is complete");
            job.stop = true; job.phase = "cancelled";
        } else if (op == "delete") {
            job.stop = true;
            hold.unlock();
            if (job.worker.joinable()) job.worker.join();
            std::error_code ignored;
            fs::remove(job.Partial(), ignored);
            jobs.erase(jobs.begin() + index);
            if (selected > index || (selected > 0 && selected == jobs.size())) selected--;
        } else throw std::runtime_error("Unknown op: " + op);
    }
    return State();
}

EXPORT const char* aown_dispatch(const char* request) {
    json out;
    try { out = Dispatch(json::parse(request)); }
    catch (std::exception& error) { out = State(); out["error"] = error.what(); }
    reply = out.dump(-1, ' ', false, json::error_handler_t::replace);
    return reply.c_str();
}

/// The arguments after aown.exe on the process's own command line.
static std::vector<std::string> Arguments() {
    std::vector<std::string> all;
#ifdef _WIN32
    int count = 0;
    LPWSTR* argv = CommandLineToArgvW(GetCommandLineW(), &count);
    for (int i = 0; i < count; i++) all.push_back(fs::path(argv[i]).u8string());
    LocalFree(argv);
    all.erase(all.begin());
#else
    std::ifstream in("/proc/self/cmdline", std::ios::binary);
    for (std::string arg; std::getline(in, arg, '\0');) all.push_back(arg);
    auto exe = std::find_if(all.begin(), all.end(), [](std::string arg) {
        std::transform(arg.begin(), arg.end(), arg.begin(), ::tolower);
        return arg.size() >= 8 && arg.compare(arg.size() - 8, 8, "aown.exe") == 0;
    });
    all.erase(all.begin(), exe == all.end() ? exe : exe + 1);
#endif
    return all;
}

EXPORT int aown_cli() {
    std::vector<std::string> args = Arguments();
    if (args.size() != 2) {
        fprintf(stderr, "Usage: aown URL destination\n       aown --gui [URL destination]\n");
        return 1;
    }
    Job job;
    try {
        job.url = args[0];
        job.path = Target(args[0], args[1]);
        Start(job);
    } catch (std::exception& error) { fprintf(stderr, "%s\n", error.what()); return 1; }
    while (job.running) {
        std::this_thread::sleep_for(std::chrono::milliseconds(500));
        std::lock_guard<std::mutex> hold(job.lock);
        printf("%lld / %lld bytes, %d connections\n", job.Received(), job.total, job.connections);
        fflush(stdout);
    }
    job.worker.join();
    if (job.phase != "complete") { fprintf(stderr, "%s\n", job.error.c_str()); return 1; }
    printf("%s\n", job.path.c_str());
    return 0;
}
